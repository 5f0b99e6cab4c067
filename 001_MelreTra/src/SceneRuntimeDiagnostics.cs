using System;
using System.Runtime.CompilerServices;

namespace MelreTra;

/// <summary>
/// Provides optional instrumentation for managed scene lifecycle execution.
/// </summary>
/// <remarks>
/// Recording is disabled by default. Recorder registrations nest; disposing a
/// registration restores the most recently registered recorder that is still
/// live.
/// </remarks>
public static class SceneRuntimeDiagnostics
{
    private static Registration _active;
    private static bool _requested;

    /// <summary>
    /// Gets or sets whether recording is requested.
    /// </summary>
    public static bool Enabled
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => _requested && _active?.Recorder is not null;
        set
        {
            // The request is kept even with no recorder, so a recorder registered later starts
            // with this value.
            _requested = value;
            ISceneRuntimeRecorder recorder = _active?.Recorder;
            if (recorder is not null)
                recorder.Enabled = value;
        }
    }

    /// <summary>
    /// Gets the newest complete frame recorded by the active recorder.
    /// </summary>
    public static SceneRuntimeFrameStatistics LastFrame =>
        _active?.Recorder?.LastFrame ?? default;

    /// <summary>
    /// Registers a recorder until the returned scope is disposed.
    /// </summary>
    public static IDisposable RegisterRecorder(ISceneRuntimeRecorder recorder)
    {
        ArgumentNullException.ThrowIfNull(recorder);
        var registration = new Registration(recorder, _active);
        // The new recorder inherits the current request before it becomes active, so it never sees
        // calls in a stale state.
        recorder.Enabled = _requested;
        _active = registration;
        return registration;
    }

    internal static void BeginFrame(long sequence)
    {
        if (Enabled)
            _active?.Recorder?.BeginFrame(sequence);
    }

    internal static void EndFrame(long sequence)
    {
        if (Enabled)
            _active?.Recorder?.EndFrame(sequence);
    }

    internal static TickSample BeginTick(int systems)
    {
        // Checks only the request and the live recorder, not the recorder's own Enabled, so the
        // tick shares the registration guard used by kernel scopes.
        Registration registration = _requested ? _active : null;
        ISceneRuntimeRecorder recorder = registration?.Recorder;
        return recorder is null
            ? default
            : new TickSample(registration, recorder.BeginTick(systems));
    }

    internal static void RecordDispatchCount(int count)
    {
        // Counters go to any active recorder regardless of the request; the recorder's own Enabled
        // flag decides whether they count.
        _active?.Recorder?.RecordDispatchCount(count);
    }

    internal static void RecordFixedStep()
    {
        _active?.Recorder?.RecordFixedStep();
    }

    internal static void RecordFixedCallback()
    {
        _active?.Recorder?.RecordFixedCallback();
    }

    internal static void RecordUpdateCallback()
    {
        _active?.Recorder?.RecordUpdateCallback();
    }

    internal static void RecordLateCallback()
    {
        _active?.Recorder?.RecordLateCallback();
    }

    internal static long StartFrameSystems()
    {
        // Zero is returned as the start value when disabled; the matching End call is skipped
        // under the same check.
        if (!Enabled) return 0;
        return _active?.Recorder?.StartFrameSystems() ?? 0;
    }

    internal static long StartCallback()
    {
        if (!Enabled) return 0;
        return _active?.Recorder?.StartCallback() ?? 0;
    }

    internal static void EndCallback(long started, object target, string callback)
    {
        if (Enabled)
            _active?.Recorder?.EndCallback(started, target, callback);
    }

    internal static void EndFrameSystems(long started, bool begin)
    {
        if (Enabled)
            _active?.Recorder?.EndFrameSystems(started, begin);
    }

    /// <summary>
    /// Measures one bounded managed operation until the returned scope is
    /// disposed. Disabled diagnostics return an inert zero-allocation scope.
    /// </summary>
    /// <remarks>
    /// Nested measurements are inclusive. Parent totals therefore include any
    /// child measurements entered before the parent is disposed.
    /// </remarks>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static KernelMeasurement MeasureKernel(string name)
    {
        // Inlined so the disabled path is one field test returning a default scope whose Dispose
        // does nothing.
        Registration registration = _requested ? _active : null;
        ISceneRuntimeRecorder recorder = registration?.Recorder;
        return recorder is null
            ? default
            : new KernelMeasurement(registration, recorder.BeginKernel(name));
    }

    /// <summary>
    /// Completes one registered kernel measurement with zero disposal overhead
    /// for disabled diagnostics.
    /// </summary>
    public readonly struct KernelMeasurement : IDisposable
    {
        /// <summary>
        /// The registration, not the recorder, is kept so that EndKernel reaches only the recorder
        /// that issued the token, and only while it is still registered.
        /// </summary>
        private readonly Registration _registration;
        private readonly SceneRuntimeKernelToken _token;

        internal KernelMeasurement(Registration registration, SceneRuntimeKernelToken token)
        {
            _registration = registration;
            _token = token;
        }

        /// <summary>
        /// Completes the measured operation against the recorder that began it.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Dispose() =>
            _registration?.Recorder?.EndKernel(_token);
    }

    /// <summary>
    /// Mutable because the recorder advances the token in place through MoveTick and CompleteTick.
    /// </summary>
    internal struct TickSample
    {
        private Registration _registration;
        private SceneRuntimeTickToken _token;

        public TickSample(Registration registration, SceneRuntimeTickToken token)
        {
            _registration = registration;
            _token = token;
        }

        internal void MoveTo(SceneRuntimePhase phase)
        {
            _registration?.Recorder?.MoveTick(ref _token, phase);
        }

        internal void Complete()
        {
            _registration?.Recorder?.CompleteTick(ref _token);
        }
    }

    internal sealed class Registration : IDisposable
    {
        internal ISceneRuntimeRecorder Recorder;
        private readonly Registration _previous;

        public Registration(ISceneRuntimeRecorder recorder, Registration previous)
        {
            Recorder = recorder;
            _previous = previous;
        }

        public void Dispose()
        {
            ISceneRuntimeRecorder recorder = Recorder;
            // Clearing Recorder marks this registration dead; outstanding KernelMeasurement and
            // TickSample values that hold it then complete as no-ops instead of reaching a
            // recorder that was replaced.
            Recorder = null;
            if (recorder is not null)
                recorder.Enabled = false;

            Registration active = _active;
            // Unwinding skips any registration whose recorder is already cleared, so scopes
            // disposed out of order still leave the newest live recorder active.
            while (active is not null && active.Recorder is null)
                active = active._previous;
            _active = active;

            ISceneRuntimeRecorder next = active?.Recorder;
            if (next is not null)
                next.Enabled = _requested;
        }
    }
}
