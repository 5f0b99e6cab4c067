namespace MelreTra;

/// <summary>
/// Common asynchronous MelreTra operation with pollable progress, callback terminal state, and awaitable task.
/// </summary>
public class AsyncOperation
{
    private readonly BCancellationSource _cancellation = new();
    private readonly BTaskCompletionSource _completion = new();
    private BTaskCompletionSource _activation = new();
    private Action<AsyncOperation>? _completed;
    private AsyncOperationStatus _status;
    private Exception? _exception;
    private float _progress;
    private bool _allowSceneActivation = true;
    private int _priority;
    private AsyncLoadContext? _loadContext;

    /// <summary>Context passed to producer, created on first use.</summary>
    protected AsyncLoadContext LoadContext => _loadContext
        ??= new AsyncLoadContext(_cancellation.Token, SetProgress) { priority = _priority };

    /// <summary>Whether operation reached a terminal status.</summary>
    public bool isDone => IsTerminal(_status);

    /// <summary>Monotonic progress from 0 through 1. Only success reports 1.</summary>
    public float progress
    {
        get
        {
            // Polling progress while running pulls the subclass value through SetProgress, so it
            // stays clamped and never moves backwards.
            if (_status == AsyncOperationStatus.Running)
                SetProgress(GetProgressValue());
            return _progress;
        }
    }

    /// <summary>Operation lifecycle.</summary>
    public AsyncOperationStatus status => _status;

    /// <summary>Original failure for failed operations; otherwise null.</summary>
    public Exception? exception => _exception;

    /// <summary>Whether the operation may continue past its activation wait.</summary>
    public virtual bool allowSceneActivation
    {
        get => _allowSceneActivation;
        set
        {
            // Terminal state wins; activation only changes a running operation.
            if (IsTerminal(_status) || value == _allowSceneActivation)
                return;

            // Turning activation off only replaces a completed activation source, so code already
            // waiting on an open one keeps waiting on it.
            _allowSceneActivation = value;
            if (value)
                _activation.TrySetResult();
            else if (_activation.IsCompleted)
                _activation = new();
        }
    }

    /// <summary>Priority inherited by producer contexts.</summary>
    public int priority
    {
        get => _priority;
        set
        {
            _priority = value;
            if (_loadContext is not null) _loadContext.priority = value;
        }
    }

    /// <summary>Same operation as an ordinary awaitable task.</summary>
    public BTask task => _completion.Task;

    /// <summary>Invoked once when the operation finishes; a handler added after that is invoked immediately.</summary>
    public event Action<AsyncOperation> completed
    {
        add
        {
            ArgumentNullException.ThrowIfNull(value);
            if (IsTerminal(_status))
                InvokeHandler(value);
            else
                _completed += value;
        }
        remove => _completed -= value;
    }

    /// <summary>Activation is allowed by default.</summary>
    protected AsyncOperation() => _activation.SetResult();

    /// <summary>Best-effort cancellation. Returns whether this call transitioned an unfinished operation to cancellation requested.</summary>
    public bool Cancel()
    {
        // Cancel returns false when the source was already canceled, so only the first caller also
        // cancels the activation wait.
        if (IsTerminal(_status) || !_cancellation.Cancel())
            return false;

        // A producer blocked in WaitForActivationAsync would otherwise wait forever after
        // cancellation.
        _activation.TrySetCanceled(_cancellation.Token);
        return true;
    }

    /// <summary>Awaits the same terminal outcome as <see cref="task"/>.</summary>
    public BTaskAwaiter GetAwaiter() => task.GetAwaiter();

    /// <summary>Runs the operation; an operation can only be started once.</summary>
    protected void Start(Func<BCancellationToken, BTask> operation)
    {
        ArgumentNullException.ThrowIfNull(operation);
        // Created is the default status, so only a fresh operation passes this check.
        if (_status != AsyncOperationStatus.Created)
            throw new InvalidOperationException("An AsyncOperation can only be started once.");

        _status = AsyncOperationStatus.Running;
        // The returned task is dropped on purpose; every outcome is published through Finish, so
        // nothing is lost unobserved.
        _ = ExecuteAsync(operation);
    }

    /// <summary>Monotonically publishes work progress.</summary>
    protected void SetProgress(float value)
    {
        if (IsTerminal(_status))
            return;

        // The cap keeps running progress below 1, so only success reports 1; for example 1.5 is
        // stored as 0.999999.
        value = Math.Clamp(value, 0f, 0.999999f);
        if (value <= _progress)
            return;

        _progress = value;
    }

    /// <summary>Current work progress; subclasses may override it.</summary>
    protected virtual float GetProgressValue() => _progress;

    /// <summary>Runs the operation and publishes its terminal outcome once.</summary>
    private async BTask ExecuteAsync(Func<BCancellationToken, BTask> operation)
    {
        try
        {
            await operation(_cancellation.Token);
            // Work that ignored the token and returned normally still ends as canceled once
            // cancellation was requested.
            _cancellation.Token.ThrowIfCancellationRequested();
            Finish(AsyncOperationStatus.Succeeded, null, default);
        }
        catch (BOperationCanceledException ex)
        {
            // The token carried by the exception is passed on, so awaiters see which token caused
            // cancellation.
            Finish(AsyncOperationStatus.Canceled, ex, ex.CancellationToken);
        }
        catch (Exception ex)
        {
            Finish(AsyncOperationStatus.Failed, ex, default);
        }
    }

    /// <summary>Subclass implementors wait here until activation is allowed.</summary>
    protected BValueTask WaitForActivationAsync(BCancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // When activation is off, the wait is tied to the current activation source, which Cancel
        // cancels and turning activation back on completes.
        return _allowSceneActivation ? BValueTask.CompletedTask : new(_activation.Task);
    }

    private void Finish(AsyncOperationStatus finalStatus, Exception? failure, BCancellationToken cancellationToken)
    {
        // Only the first terminal transition counts.
        if (IsTerminal(_status))
            return;

        _status = finalStatus;
        _exception = failure;
        if (finalStatus == AsyncOperationStatus.Succeeded)
            _progress = 1f;

        switch (finalStatus)
        {
            case AsyncOperationStatus.Succeeded:
                _completion.TrySetResult();
                break;
            case AsyncOperationStatus.Canceled:
                _completion.TrySetCanceled(cancellationToken);
                break;
            case AsyncOperationStatus.Failed:
                _completion.TrySetException(failure!);
                break;
        }

        // The handler list is cleared before any handler runs, so a handler that adds another gets
        // it invoked at once instead of twice.
        var handlers = _completed;
        _completed = null;
        InvokeHandlers(handlers);
    }

    private void InvokeHandlers(Action<AsyncOperation>? handlers)
    {
        if (handlers is null)
            return;

        foreach (var handler in Delegate.EnumerateInvocationList(handlers))
            InvokeHandler(handler);
    }

    private void InvokeHandler(Action<AsyncOperation> handler)
    {
        // A throwing handler is logged and does not stop the remaining handlers or change the
        // outcome.
        try { handler(this); }
        catch (Exception ex) { AsyncHostBridge.LogException(ex); }
    }

    private static bool IsTerminal(AsyncOperationStatus value) => value is AsyncOperationStatus.Succeeded
        or AsyncOperationStatus.Failed or AsyncOperationStatus.Canceled;
}
