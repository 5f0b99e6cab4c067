using System.Reflection;

namespace MelreTra;

/// <summary>
/// Runs BTask continuations, scheduled work and delays on the engine's main thread, one host frame
/// at a time through <see cref="Tick"/>.
/// </summary>
public sealed class BTaskScheduler
{
    private readonly object _gate = new();
    private List<Action> _posted = [];
    private readonly List<DelayEntry> _delays = [];
    private TimeSpan _elapsed;

    public static BTaskScheduler Main { get; } = new();

    /// <summary>Frames ticked so far; the first Tick raises frame 1.</summary>
    public long FrameCount { get; private set; }

    /// <summary>Raised once per Tick, after due delays and posted work have run.</summary>
    public event Action<ApplicationTick>? FrameAdvanced;

    /// <summary>Queues a callback for the next pass; it never runs on the caller's stack.</summary>
    public void Post(Action callback)
    {
        ArgumentNullException.ThrowIfNull(callback);
        lock (_gate) _posted.Add(callback);
    }

    /// <summary>Completes after at least <paramref name="delay"/> of ticked time; a zero delay completes on the next Tick.</summary>
    public BTask ScheduleDelay(TimeSpan delay, BCancellationToken cancellationToken = default)
    {
        if (delay < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(delay));
        if (cancellationToken.IsCancellationRequested) return BTask.CreateCanceled(cancellationToken);
        var source = new BTaskCompletionSource(this);
        var entry = new DelayEntry(_elapsed + delay, source);
        lock (_gate) _delays.Add(entry);
        entry.Registration = cancellationToken.Register(() =>
        {
            lock (_gate) _delays.Remove(entry);
            source.TrySetCanceled(cancellationToken);
        });
        return source.Task;
    }

    /// <summary>Runs the action on a later pass; a token canceled before then cancels the task instead.</summary>
    public BTask Schedule(Action action, BCancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(action);
        var source = new BTaskCompletionSource(this);
        Post(() =>
        {
            if (cancellationToken.IsCancellationRequested) { source.TrySetCanceled(cancellationToken); return; }
            try { action(); source.TrySetResult(); }
            catch (Exception exception) { source.TrySetException(exception); }
        });
        return source.Task;
    }

    public BTask<TResult> Schedule<TResult>(Func<TResult> function, BCancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(function);
        var source = new BTaskCompletionSource<TResult>();
        Post(() =>
        {
            if (cancellationToken.IsCancellationRequested) { source.TrySetCanceled(cancellationToken); return; }
            try { source.TrySetResult(function()); }
            catch (Exception exception) { source.TrySetException(exception); }
        });
        return source.Task;
    }

    /// <summary>
    /// Advances one host frame inside the cooperative frame budget: completes due delays, runs
    /// posted work until none is left, then raises <see cref="FrameAdvanced"/>.
    /// </summary>
    public void Tick(TimeSpan elapsed)
    {
        if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
        FrameWorkBudget.Begin(elapsed);
        try
        {
            _elapsed += elapsed;
            FrameCount++;
            CompleteDueDelays();
            RunPosted();
            FrameAdvanced?.Invoke(new ApplicationTick(FrameCount, _elapsed, elapsed));
            RunPosted();
        }
        finally
        {
            FrameWorkBudget.End();
        }
    }

    private void CompleteDueDelays()
    {
        DelayEntry[] due;
        lock (_gate)
        {
            due = _delays.Where(entry => entry.Due <= _elapsed).OrderBy(entry => entry.Due).ToArray();
            _delays.RemoveAll(entry => entry.Due <= _elapsed);
        }
        foreach (var entry in due)
        {
            entry.Registration.Dispose();
            entry.Source.TrySetResult();
        }
    }

    private void RunPosted()
    {
        while (true)
        {
            List<Action> batch;
            lock (_gate)
            {
                if (_posted.Count == 0) return;
                batch = _posted;
                _posted = [];
            }
            foreach (var callback in batch) callback();
        }
    }

    /// <summary>Drops posted callbacks, pending delays and frame handlers whose code lives in the given assemblies.</summary>
    internal static void RemoveAllWorkReferencing(IReadOnlyCollection<Assembly> assemblies)
    {
        var selected = assemblies.ToHashSet();
        var scheduler = Main;
        lock (scheduler._gate)
        {
            scheduler._posted.RemoveAll(callback => CallbackReferencesAnyAssembly(callback, selected));
            foreach (var entry in scheduler._delays) entry.Source.RemoveContinuationsReferencing(selected);
        }
        if (scheduler.FrameAdvanced is { } handlers)
        {
            foreach (var handler in handlers.GetInvocationList())
            {
                if (CallbackReferencesAnyAssembly(handler, selected)) scheduler.FrameAdvanced -= (Action<ApplicationTick>)handler;
            }
        }
    }

    /// <summary>True when any handler of the delegate, its target or a captured value comes from one of the assemblies.</summary>
    internal static bool CallbackReferencesAnyAssembly(Delegate callback, IReadOnlySet<Assembly> assemblies)
        => References(callback, assemblies, new HashSet<object>(ReferenceEqualityComparer.Instance));

    /// <summary>
    /// True when the object's type comes from one of the assemblies, or it is a delegate or a
    /// compiler closure whose handlers or captured values do.
    /// </summary>
    internal static bool ObjectReferencesAnyAssembly(object? value, IReadOnlySet<Assembly> assemblies)
        => References(value, assemblies, new HashSet<object>(ReferenceEqualityComparer.Instance));

    /// <summary>Each object is looked at once, so closures that capture each other end the walk.</summary>
    private static bool References(object? value, IReadOnlySet<Assembly> assemblies, HashSet<object> visited)
    {
        if (value is null || !visited.Add(value)) return false;
        var type = value.GetType();
        if (assemblies.Contains(type.Assembly)) return true;
        if (value is Delegate callback)
        {
            foreach (var handler in callback.GetInvocationList())
                if (assemblies.Contains(handler.Method.Module.Assembly) || References(handler.Target, assemblies, visited)) return true;
            return false;
        }
        if (!type.IsDefined(typeof(System.Runtime.CompilerServices.CompilerGeneratedAttribute), false)) return false;
        foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            if (References(field.GetValue(value), assemblies, visited)) return true;
        return false;
    }

    private sealed class DelayEntry(TimeSpan due, BTaskCompletionSource source)
    {
        internal readonly TimeSpan Due = due;
        internal readonly BTaskCompletionSource Source = source;
        internal BCancellationRegistration Registration;
    }
}
