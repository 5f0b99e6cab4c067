/*
 * Queues synchronous work functions and hands up to a worker limit of them at a time to the host's
 * background executor, finishing each on the thread that created the scheduler. RunOwned admits an
 * Operation into the pending queue and starts whatever fits. Advance, subscribed to main-scheduler
 * frames while work exists, removes finished tasks from the active list, completes their BTask and
 * then starts more pending work. The caller's token, Dispose, and unloading of a collectible owner
 * assembly all cancel through one System.Threading source per operation, whose token is passed to
 * the work.
 */
using System.Reflection;
using System.Runtime.Loader;
using MelreTra.DependencyInjection;

namespace MelreTra;

/// <summary>Bounded admission of background work, completed on the owning thread. <see cref="Main"/> is the shared default.</summary>
public sealed class BackgroundWorkScheduler : IDisposable
{
    /// <summary>
    /// The shared instance is recreated, with a worker limit of two, whenever it is missing or has
    /// been disposed.
    /// </summary>
    public static BackgroundWorkScheduler Main =>
        main is not { _disposed: false } ? main = new(2) : main;

    public static bool IsSupported => HostExecutor?.IsSupported ?? false;

    private readonly Queue<Operation> _pending = new();
    private readonly List<Operation> _active = [];
    /// <summary>
    /// Captured at construction; CheckOwner compares admission, frame advance and Dispose against
    /// this thread.
    /// </summary>
    private readonly int _ownerThread = Environment.CurrentManagedThreadId;
    private readonly int _workerLimit;
    private readonly int _maximumPending;
    private bool _subscribed, _disposed, _advancing;
    /// <summary>
    /// Completed counts operations whose BTask was finished, canceled ones included; rejected
    /// counts admissions refused because the queue was full.
    /// </summary>
    private long _completed, _rejected;
    private static BackgroundWorkScheduler? main;
    private static IBackgroundWorkExecutor? HostExecutor => RuntimeServiceContributions.GetDefault<IBackgroundWorkExecutor>();
    public BackgroundWorkSnapshot Snapshot =>
        new(_pending.Count, _active.Count, _workerLimit, _completed, _rejected);

    public BackgroundWorkScheduler(int workerLimit = 2, int maximumPending = 128)
    {
        // The worker limit must be 1 to 32, and the cap on queued plus running work must be 1 to
        // 8192.
        if (workerLimit is < 1 or > 32)
            throw new ArgumentOutOfRangeException(nameof(workerLimit));
        if (maximumPending is < 1 or > 8192)
            throw new ArgumentOutOfRangeException(nameof(maximumPending));

        _workerLimit = workerLimit;
        _maximumPending = maximumPending;
    }

    /// <summary>Argument errors and rejections are synchronous and do not start an operation. Result/exceptions are awaited. Attribution covers only this top-level work factory, not helpers it invokes.</summary>
    public BTask<T> Run<T>(Func<CancellationToken, T> work, BCancellationToken cancellationToken = default,
        Action<T>? discard = null) =>
        RunOwned(work, work?.Method.Module.Assembly, cancellationToken, discard);

    /// <summary>Attributes work to an assembly. Collectible owners cooperatively cancel on unload; plugin code must poll <c>cancellationToken</c>.</summary>
    public BTask<T> RunForAssembly<T>(Assembly owner, Func<CancellationToken, T> work, BCancellationToken cancellationToken = default,
        Action<T>? discard = null)
    {
        ArgumentNullException.ThrowIfNull(owner);
        return RunOwned(work, owner, cancellationToken, discard);
    }

    internal BTask<T> RunOwned<T>(Func<CancellationToken, T> work, Assembly? owner,
        BCancellationToken cancellationToken = default, Action<T>? discard = null)
    {
        ArgumentNullException.ThrowIfNull(work);
        CheckOwner();
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!IsSupported)
            throw new PlatformNotSupportedException(
                "Background data workers are unavailable on this platform.");
        cancellationToken.ThrowIfCancellationRequested();
        // The cap counts running work too: with the default 128, 120 pending plus 8 active rejects
        // the next call.
        if (_pending.Count + _active.Count >= _maximumPending)
        {
            _rejected++;
            throw new InvalidOperationException("The background data queue is full.");
        }

        var operation = new Operation<T>(work, owner, cancellationToken, discard);
        _pending.Enqueue(operation);
        // The frame hook and quit hook stay attached only while work exists. Advance detaches them
        // once both collections drain, and the next admission reattaches them.
        if (!_subscribed)
        {
            _subscribed = true;
            BTaskScheduler.Main.FrameAdvanced += Advance;
            AsyncHostBridge.SubscribeQuitting(Dispose);
        }

        // Work can begin before the next frame, but results are published later by Advance. The
        // exception is entries already canceled, which StartPending completes at once.
        StartPending();
        return operation.Source.Task;
    }

    private void StartPending()
    {
        while (!_disposed && _active.Count < _workerLimit && _pending.TryDequeue(out var operation))
        {
            // An entry canceled while still queued is completed as canceled and never reaches the
            // executor.
            if (operation.Canceled)
            {
                operation.Complete();
                _completed++;
            }
            else
            {
                operation.Start();
                _active.Add(operation);
            }
        }
    }

    private void Advance(ApplicationTick _)
    {
        CheckOwner();
        // Re-entrant calls from completion callbacks return early.
        if (_advancing)
            return;
        _advancing = true;
        try
        {
            // Walking backwards keeps RemoveAt from shifting entries not yet visited.
            for (var index = _active.Count - 1; index >= 0; index--)
            {
                var operation = _active[index];
                if (!operation.Finished)
                    continue;
                _active.RemoveAt(index);
                operation.Complete();
                _completed++;
            }

            StartPending();
            if (_pending.Count == 0 && _active.Count == 0 && _subscribed)
            {
                BTaskScheduler.Main.FrameAdvanced -= Advance;
                AsyncHostBridge.UnsubscribeQuitting(Dispose);
                _subscribed = false;
            }
        }
        finally { _advancing = false; }
    }

    private void CheckOwner()
    {
        if (Environment.CurrentManagedThreadId != _ownerThread)
            throw new InvalidOperationException(
                "Background data admission and completion belong to the owning engine thread.");
    }

    public void Dispose()
    {
        CheckOwner();
        if (_disposed)
            return;

        // Setting the flag first stops StartPending from launching anything while queued entries
        // are canceled and completed here.
        _disposed = true;
        while (_pending.TryDequeue(out var operation))
        {
            operation.Cancel();
            operation.Complete();
            _completed++;
        }

        foreach (var operation in _active)
            // Running work is only signalled; it completes once it has finished.
            operation.Cancel();
        // Advance completes any active work already finished. Work still running stays in the
        // active list and, because the frame hook stays attached, is collected on a later frame.
        Advance(default);
    }

    private abstract class Operation
    {
        internal abstract bool Canceled { get; }
        internal abstract bool Finished { get; }
        internal abstract void Start();
        internal abstract void Cancel();
        internal abstract void Complete();
    }

    private sealed class Operation<T> : Operation
    {
        internal readonly BTaskCompletionSource<T> Source = new();
        private Func<CancellationToken, T>? _work;
        private Action<T>? _discard;
        /// <summary>
        /// This source's token is what the work actually receives; the caller token, Dispose and
        /// assembly unloading all reach it through Cancel.
        /// </summary>
        private readonly System.Threading.CancellationTokenSource _stop = new();
        private readonly BCancellationToken _token;
        private readonly BCancellationRegistration _registration;
        private readonly AssemblyLoadContext? _context;
        private Task<T>? _task;
        private bool _completed;

        internal Operation(Func<CancellationToken, T> work, Assembly? owner, BCancellationToken token, Action<T>? discard)
        {
            _work = work;
            _token = token;
            _discard = discard;
            _registration = token.Register(Cancel);
            // Unloading aborts queued or running plugin work cooperatively.
            _context = AssemblyLoadContext.GetLoadContext(owner!);
            if (_context?.IsCollectible == true)
                _context.Unloading += Unloading;
        }

        internal override bool Canceled => _stop.IsCancellationRequested;
        /// <summary>
        /// True only after Start, once the executor's task has completed in any state.
        /// </summary>
        internal override bool Finished => _task?.IsCompleted ?? false;

        internal override void Start()
        {
            var work = _work;
            _task = (HostExecutor
                     ?? throw new PlatformNotSupportedException(
                         "No background executor is registered."))
                .Run(work!, _stop.Token);
            // The work reference is dropped once it has been handed to the executor.
            _work = null;
        }

        internal override void Cancel()
        {
            // Reads the flag with Volatile.Read and swallows ObjectDisposedException, so a cancel
            // that races Complete after _stop was disposed has no effect.
            try { if (!Volatile.Read(ref _completed)) _stop.Cancel(); } catch (ObjectDisposedException) { }
        }

        private void Unloading(AssemblyLoadContext _) => Cancel();

        internal override void Complete()
        {
            if (_completed)
                return;
            _completed = true;
            try
            {
                // A canceled operation reports cancellation even if the work returned a value.
                // That value goes to the discard callback, and reading Exception marks any fault
                // as observed.
                if (_task is null || Canceled)
                {
                    _ = _task?.Exception;
                    if (_task is { IsCompletedSuccessfully: true })
                        _discard?.Invoke(_task.Result);
                    Source.TrySetCanceled(_token);
                }
                else
                {
                    // GetResult rethrows the work's own exception rather than an
                    // AggregateException, so an OperationCanceledException from the work maps to
                    // cancellation and anything else to failure.
                    Source.TrySetResult(_task.GetAwaiter().GetResult());
                }
            }
            catch (OperationCanceledException) { Source.TrySetCanceled(_token); }
            catch (Exception ex) { Source.TrySetException(ex); }
            finally
            {
                // Cleanup runs whatever the outcome, unhooking the caller token and the unload
                // event and releasing _stop and the held references.
                _registration.Dispose();
                if (_context?.IsCollectible == true)
                    _context.Unloading -= Unloading;
                _stop.Dispose();
                _work = null;
                _discard = null;
                _task = null;
            }
        }
    }
}
