namespace MelreTra.Profiling;

/// <summary>
/// Process-wide sampling entry point. Samples reach the newest registered recorder; with none,
/// they cost nothing.
/// </summary>
public static class Profiler
{
    private static readonly object Gate = new();
    private static readonly Dictionary<(string Category, string Name), double> Counters = [];
    private static RecorderRegistration? _active;

    /// <summary>
    /// Registrations form a stack; disposing one hands sampling back to the newest live one.
    /// </summary>
    internal sealed class RecorderRegistration : IDisposable
    {
        internal IProfilerRecorder? Recorder;
        private readonly RecorderRegistration? _previous;

        public RecorderRegistration(IProfilerRecorder recorder, RecorderRegistration? previous)
        {
            Recorder = recorder;
            _previous = previous;
        }

        public void Dispose()
        {
            lock (Gate)
            {
                Volatile.Write(ref Recorder, null);
                var node = _active;
                while (node is not null && node.Recorder is null)
                    node = node._previous;
                Volatile.Write(ref _active, node);
            }
        }
    }

    public static IDisposable RegisterRecorder(IProfilerRecorder recorder)
    {
        ArgumentNullException.ThrowIfNull(recorder);
        lock (Gate)
        {
            var registration = new RecorderRegistration(recorder, _active);
            Volatile.Write(ref _active, registration);
            return registration;
        }
    }

    /// <summary>Begins a sample; disposing the scope ends it on the recorder that began it.</summary>
    public static ProfilerScope BeginSample(string category, string name)
    {
        var registration = Volatile.Read(ref _active);
        var recorder = registration?.Recorder;
        return recorder is null ? default : new ProfilerScope(recorder.BeginSample(category, name, false), registration!);
    }

    public static void EndSample() => Volatile.Read(ref _active)?.Recorder?.EndSample();

    /// <summary>Keeps the latest value of a named counter.</summary>
    public static void SetCounterValue(string category, string name, double value)
    {
        lock (Gate) Counters[(category, name)] = value;
    }
}
