using System;
using System.Collections.Generic;
using System.IO;

namespace MelreTra;

public readonly record struct ApplicationTick(long Frame, TimeSpan Elapsed, TimeSpan DeltaTime);

/// <summary>
/// Holds the host's callbacks behind static properties and remembers every quitting callback, so
/// that subscriptions made before or between host registrations are carried over to whichever host
/// is current.
/// </summary>
internal static class AsyncHostBridge {
    static readonly object Gate = new();
    /// <summary>
    /// A HashSet, so adding the same delegate twice is ignored and it reaches the host at most
    /// once.
    /// </summary>
    static readonly HashSet<Action> QuittingCallbacks = [];
    static Action<Action> _subscribeQuitting;
    static Action<Action> _unsubscribeQuitting;
    /// <summary>
    /// Reports 60 until a host registers its own delegate.
    /// </summary>
    internal static Func<int> TargetFrameRate { get; private set; } = static () => 60;
    internal static Action<string> WriteDiagnostic { get; private set; }
    internal static Action<Exception> LogException { get; private set; }

    /// <summary>
    /// All five delegates are checked before the lock is taken, so a null argument throws without
    /// changing any state.
    /// </summary>
    internal static void RegisterHost(Func<int> targetFrameRate, Action<string> writeDiagnostic, Action<Exception> logException, Action<Action> subscribeQuitting, Action<Action> unsubscribeQuitting) {
        ArgumentNullException.ThrowIfNull(targetFrameRate);
        ArgumentNullException.ThrowIfNull(writeDiagnostic);
        ArgumentNullException.ThrowIfNull(logException);
        ArgumentNullException.ThrowIfNull(subscribeQuitting);
        ArgumentNullException.ThrowIfNull(unsubscribeQuitting);

        lock (Gate) {
            // Detaches every recorded callback from the previous host (nothing happens on first
            // registration, when the unsubscribe delegate is still null) before the new host
            // attaches them all again.
            foreach (var callback in QuittingCallbacks) _unsubscribeQuitting?.Invoke(callback);
            TargetFrameRate = targetFrameRate;
            WriteDiagnostic = writeDiagnostic;
            LogException = logException;
            _subscribeQuitting = subscribeQuitting;
            _unsubscribeQuitting = unsubscribeQuitting;
            foreach (var callback in QuittingCallbacks) _subscribeQuitting(callback);
        }
    }

    internal static void SubscribeQuitting(Action callback) {
        lock (Gate) {
            // A duplicate returns early; before any host registers, the callback is only stored
            // and is attached later by RegisterHost.
            if (!QuittingCallbacks.Add(callback)) return;
            _subscribeQuitting?.Invoke(callback);
        }
    }

    internal static void UnsubscribeQuitting(Action callback) {
        lock (Gate) {
            // Callbacks that were never recorded are not forwarded to the host.
            if (!QuittingCallbacks.Remove(callback)) return;
            _unsubscribeQuitting?.Invoke(callback);
        }
    }
}

/// <summary>Completes when every successfully submitted item has finished, failed, or been cancelled.</summary>
public class AsyncLoadBatch<T> : AsyncOperation, IDisposable where T : class {
    /// <summary>
    /// A null slot means the item has no result; the workers reject null loader results, so null
    /// can safely mean not ready.
    /// </summary>
    readonly T[] _results;
    /// <summary>
    /// Per-item progress in the range 0 to 1; Report only ever raises it.
    /// </summary>
    readonly float[] _fractions;
    readonly Action<T> _release;
    readonly Func<int, AsyncLoadContext, BValueTask<T>> _loader;
    BCancellationRegistration _externalCancellation;
    /// <summary>
    /// Holds only the first worker error; later errors are dropped by the ??= assignment.
    /// </summary>
    Exception _failure;
    /// <summary>
    /// A running total of _fractions, so overall progress needs no re-summing on each report.
    /// </summary>
    double _progressSum;
    /// <summary>
    /// The next unclaimed index, shared by all workers.
    /// </summary>
    int _next;
    bool _disposed;

    public int count => _results.Length;
    public int completedCount { get; private set; }
    public int activeCount { get; private set; }

    public AsyncLoadBatch(int count, Func<int, AsyncLoadContext, BValueTask<T>> loader,
        int maximumConcurrency = 4, Action<T> release = null, BCancellationToken cancellationToken = default) {
        // Casting to uint turns a negative count into a huge value, so one test accepts only 0
        // through 65536; for example -1 becomes 4294967295 and is rejected.
        if ((uint)count > 65536)
            throw new ArgumentOutOfRangeException(nameof(count));
        // Accepts 1 through 32: 0 becomes uint.MaxValue after subtracting 1, and 33 gives 32,
        // which is more than 31.
        if ((uint)(maximumConcurrency - 1) > 31)
            throw new ArgumentOutOfRangeException(nameof(maximumConcurrency));
        ArgumentNullException.ThrowIfNull(loader);
        _results = new T[count];
        _fractions = new float[count];
        _loader = loader;
        _release = release;
        _externalCancellation = cancellationToken.Register(() => Cancel());
        // Worker count is capped by item count; for example, 3 items with a limit of 4 start 3
        // workers, and 0 items start none.
        Start(token => RunAsync(Math.Min(count, maximumConcurrency), token));
    }

    /// <summary>
    /// Readable after Dispose, unlike the result accessors.
    /// </summary>
    public float GetItemProgress(int index) => _fractions[index];

    public bool TryGetResult(int index, out T result) {
        ObjectDisposedException.ThrowIf(_disposed, this);
        result = _results[index];
        return result is not null;
    }

    public T GetResult(int index) {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return _results[index] ?? throw new InvalidOperationException("The batch item has not completed.");
    }

    async BTask RunAsync(int workers, BCancellationToken token) {
        try {
            token.ThrowIfCancellationRequested();
            var workerTasks = new BTask[workers];
            for (var i = 0; i < workerTasks.Length; i++) workerTasks[i] = WorkerAsync(token);
            await BTask.WhenAll(workerTasks);
            // Rethrows the first worker error with its original stack trace, only after every
            // worker has stopped.
            if (_failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(_failure).Throw();
            token.ThrowIfCancellationRequested();
            // If Dispose ran while workers were still busy, results are released here, because
            // Dispose only releases once the batch is done.
            if (_disposed) ReleaseResults();
        } catch (Exception error) {
            try {
                ReleaseResults();
            } catch (Exception releaseError) {
                throw new AggregateException("Batch preparation and result release both failed.", error, releaseError);
            }
            throw;
        } finally {
            // The external registration is disposed on every exit path.
            _externalCancellation.Dispose();
        }
    }

    async BTask WorkerAsync(BCancellationToken token) {
        try {
            // Each worker claims indexes until the token is cancelled or every index is taken.
            while (!token.IsCancellationRequested && _next < count) {
                var index = _next++;
                activeCount++;
                try {
                    // A fresh context per item sends progress to that item's slot and copies the
                    // operation's current priority.
                    var context = new AsyncLoadContext(token, fraction => Report(index, fraction)) { priority = priority };
                    var result = await _loader(index, context);
                    if (result is null) throw new InvalidDataException($"Batch item {index} returned no result.");
                    _results[index] = result;
                    // The result is stored before this check, so a cancellation release still
                    // finds and releases it.
                    token.ThrowIfCancellationRequested();
                    // Marks the item complete even if the loader never reported 100 percent.
                    Report(index, 1);
                    completedCount++;
                } finally {
                    activeCount--;
                }
                // After each item, the worker waits on a zero delay only when items remain, a
                // frame budget is active and its milliseconds are spent; otherwise it claims the
                // next index at once.
                if (_next >= count || !FrameWorkBudget.IsActive || FrameWorkBudget.remainingMilliseconds > 0) continue;
                await BTask.Delay(TimeSpan.Zero, token);
            }
        } catch (BOperationCanceledException) {
            // One worker's cancellation or error cancels the whole batch so the other workers stop
            // too.
            Cancel();
        } catch (Exception error) {
            _failure ??= error;
            Cancel();
        }
    }

    /// <summary>
    /// Keeps the larger fraction: with a slot at .3, a report of .2 changes nothing, while .8 adds
    /// .5 to the sum; with 4 items and a sum of 2, progress is .5.
    /// </summary>
    void Report(int index, float fraction) {
        var previous = _fractions[index];
        _fractions[index] = Math.Max(previous, fraction);
        _progressSum += _fractions[index] - previous;
        SetProgress((float)(_progressSum / count));
    }

    /// <summary>
    /// Each slot is cleared before release is called, and every slot is visited even when some
    /// releases throw; the collected errors are thrown together at the end.
    /// </summary>
    void ReleaseResults() {
        List<Exception> releaseErrors = null;
        for (var i = 0; i < _results.Length; i++) {
            var result = _results[i];
            _results[i] = null;
            if (result is null || _release is null) continue;
            try {
                _release(result);
            } catch (Exception error) {
                (releaseErrors ??= []).Add(error);
            }
        }
        if (releaseErrors is not null) throw new AggregateException("Batch result release failed.", releaseErrors);
    }

    /// <summary>
    /// Repeat calls do nothing; if the batch is still running, RunAsync releases the results once
    /// its workers stop.
    /// </summary>
    public void Dispose() {
        if (_disposed) return;
        _disposed = true;
        Cancel();
        if (isDone) ReleaseResults();
    }
}

/// <summary>Supplies cancellation and capped progress to a load step.</summary>
public sealed class AsyncLoadContext {
    /// <summary>
    /// Scheduler handles of pending RunSteps work, kept so that priority changes reach them;
    /// entries are removed when that work ends.
    /// </summary>
    readonly HashSet<IDisposable> _work = [];
    readonly Action<float> _report;
    int _priority;

    public BCancellationToken cancellationToken { get; }
    public int priority {
        get => _priority;
        set {
            _priority = value;
            foreach (var handle in _work) CooperativeWorkScheduler.Main.SetPriority(handle, WorkPriority);
        }
    }

    /// <summary>
    /// Only the sign matters: 5 maps to Realtime, -1 to Background and 0 to Normal.
    /// </summary>
    CooperativeWorkPriority WorkPriority => _priority switch {
        > 0 => CooperativeWorkPriority.Realtime,
        < 0 => CooperativeWorkPriority.Background,
        _ => CooperativeWorkPriority.Normal
    };

    public AsyncLoadContext(BCancellationToken cancellationToken = default, Action<float> progress = null) {
        this.cancellationToken = cancellationToken;
        _report = progress;
    }

    /// <summary>
    /// Throws once cancelled and rejects NaN or infinity; other values are clamped, so 1.4 is sent
    /// as 1.
    /// </summary>
    public void ReportProgress(float value) {
        cancellationToken.ThrowIfCancellationRequested();
        if (!float.IsFinite(value)) throw new ArgumentOutOfRangeException(nameof(value));
        _report?.Invoke(Math.Clamp(value, 0f, 1f));
    }

    /// <summary>
    /// Wraps a repeating step in a task: the scheduler calls the step until it returns Complete,
    /// and the task then succeeds, faults or is cancelled.
    /// </summary>
    public BTask RunSteps(Func<CooperativeWorkStatus> step) {
        ArgumentNullException.ThrowIfNull(step);
        cancellationToken.ThrowIfCancellationRequested();
        var completion = new BTaskCompletionSource();
        IDisposable handle = null;
        BCancellationRegistration cancellation = default;

        // Called on completion, error or cancellation; it removes the handle from _work and
        // disposes the token registration.
        void ReleaseWork() {
            if (handle is not null) {
                _work.Remove(handle);
                handle.Dispose();
            }
            cancellation.Dispose();
        }

        handle = CooperativeWorkScheduler.Main.Schedule(() => {
            // A cancellation thrown here reaches the error callback, which marks the task
            // cancelled.
            cancellationToken.ThrowIfCancellationRequested();
            var status = step();
            if (status == CooperativeWorkStatus.Complete) {
                ReleaseWork();
                completion.TrySetResult();
            }
            return status;
        }, error => {
            ReleaseWork();
            // Cancellation exceptions end the task as cancelled with their own token; any other
            // error faults it.
            if (error is BOperationCanceledException operationCanceled) completion.TrySetCanceled(operationCanceled.CancellationToken);
            else completion.TrySetException(error);
        }, WorkPriority);
        _work.Add(handle);
        if (CooperativeLoadingDiagnostics.Enabled) CooperativeLoadingDiagnostics.Scheduled(handle, step, BTaskScheduler.Main.FrameCount, CooperativeWorkScheduler.Main.PendingCount);
        cancellation = cancellationToken.Register(() => {
            ReleaseWork();
            completion.TrySetCanceled(cancellationToken);
        });
        // Tries to run the first step right away rather than waiting for the scheduler.
        CooperativeWorkScheduler.Main.TryRunLoadingFirstStep(handle);
        return completion.Task;
    }

    public async BTask<byte[]> ReadAllBytesAsync(Stream stream, int maximumBytes = 256 * 1024 * 1024) {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentOutOfRangeException.ThrowIfNegative(maximumBytes);
        if (!stream.CanRead || !stream.CanSeek) throw new NotSupportedException("Cooperative byte reads require a readable, seekable stream.");
        // Reads only what lies past the current position: a length of 100 with position 40 gives
        // 60 bytes, which must not exceed maximumBytes.
        var length = stream.Length - stream.Position;
        if (length < 0 || length > maximumBytes) throw new InvalidDataException("The resource exceeds the cooperative read size limit.");

        // With background work available, the whole read runs there in 64 KiB chunks; otherwise it
        // runs as cooperative steps of one chunk each.
        if (BackgroundWorkScheduler.IsSupported) {
            byte[] bytes = await BackgroundWorkScheduler.Main.Run(token => {
                var result = new byte[(int)length];
                var offset = 0;
                while (offset < result.Length) {
                    token.ThrowIfCancellationRequested();
                    var read = Math.Min(64 * 1024, result.Length - offset);
                    var count = stream.Read(result, offset, read);
                    // A zero-byte read means the stream ended early.
                    if (count == 0) throw new EndOfStreamException();
                    offset += count;
                }
                return result;
            }, cancellationToken, null);
            // Progress stops at .85 on both paths.
            ReportProgress(.85f);
            return bytes;
        }

        byte[] buffer = null;
        var offset = 0;
        await RunSteps(() => {
            // The first step only allocates, and an empty stream completes with an empty array
            // without reading.
            if (buffer is null) {
                buffer = new byte[(int)length];
                return length != 0 ? CooperativeWorkStatus.Continue : CooperativeWorkStatus.Complete;
            }
            var read = Math.Min(64 * 1024, buffer.Length - offset);
            stream.ReadExactly(buffer.AsSpan(offset, read));
            offset += read;
            // Maps bytes read onto .05 to .85; for example, 128 KiB of 256 KiB gives .05 + .8 × .5
            // = .45.
            ReportProgress(.05f + .8f * offset / buffer.Length);
            return offset == buffer.Length ? CooperativeWorkStatus.Complete : CooperativeWorkStatus.Continue;
        });
        return buffer;
    }
}
