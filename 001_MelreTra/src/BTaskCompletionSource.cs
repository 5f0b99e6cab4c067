/*
 * Exposes producer-side control over a task: each source is itself the task it hands out, and its
 * Set methods complete it once or throw, while the Try methods report success through their return
 * value.
 */
namespace MelreTra;

/// <summary>
/// Task returns this instance, so completing the source completes the very object consumers await.
/// </summary>
public sealed class BTaskCompletionSource : BTask
{
    public BTaskCompletionSource() : this(BTaskScheduler.Main) { }
    internal BTaskCompletionSource(BTaskScheduler scheduler) : base(scheduler) { }
    public BTask Task => this;
    /// <summary>
    /// The Set methods throw InvalidOperationException when the task was already completed, because
    /// the underlying Try call returned false.
    /// </summary>
    public void SetResult() { if (!TrySetResult()) throw AlreadyCompleted(); }
    public void SetException(Exception exception) { if (!TrySetException(exception)) throw AlreadyCompleted(); }
    public void SetCanceled(BCancellationToken cancellationToken = default) { if (!TrySetCanceled(cancellationToken)) throw AlreadyCompleted(); }
    /// <summary>
    /// These hide the protected internal base members to make them public on the source only.
    /// </summary>
    public new bool TrySetResult() => base.TrySetResult();
    public new bool TrySetException(Exception exception) => base.TrySetException(exception);
    public new bool TrySetCanceled(BCancellationToken cancellationToken = default) => base.TrySetCanceled(cancellationToken);
    private static InvalidOperationException AlreadyCompleted() => new("The BTask completion source has already completed.");
}

/// <summary>
/// The generic source is its task as well; Task returns this instance.
/// </summary>
public sealed class BTaskCompletionSource<TResult> : BTask<TResult>
{
    public BTaskCompletionSource() : base(BTaskScheduler.Main) { }
    public BTask<TResult> Task => this;
    public void SetResult(TResult result) { if (!TrySetResult(result)) throw AlreadyCompleted(); }
    public void SetException(Exception exception) { if (!TrySetException(exception)) throw AlreadyCompleted(); }
    public void SetCanceled(BCancellationToken cancellationToken = default) { if (!TrySetCanceled(cancellationToken)) throw AlreadyCompleted(); }
    public new bool TrySetResult(TResult result) => base.TrySetResult(result);
    public new bool TrySetException(Exception exception) => base.TrySetException(exception);
    public new bool TrySetCanceled(BCancellationToken cancellationToken = default) => base.TrySetCanceled(cancellationToken);
    private static InvalidOperationException AlreadyCompleted() => new("The BTask completion source has already completed.");
}
