/*
 * Adds a result value to BTask, reusing the base status, continuation and exception handling; the
 * value is written just before the successful transition, and reading it runs the base status
 * checks first. The typed awaiter and method builder mirror the untyped ones but carry that value.
 */
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;

namespace MelreTra;

[AsyncMethodBuilder(typeof(BTaskMethodBuilder<>))]
public class BTask<TResult> : BTask
{
    private TResult _result;

    protected internal BTask(BTaskScheduler scheduler, BTaskStatus status = BTaskStatus.Pending) : base(scheduler, status) { }
    /// <summary>
    /// Hides the base GetAwaiter so awaiting returns the value; a task typed as plain BTask still
    /// uses the untyped awaiter.
    /// </summary>
    public new BTaskAwaiter<TResult> GetAwaiter() => new(this);
    /// <summary>
    /// Does not block: reading it on a Pending task throws InvalidOperationException.
    /// </summary>
    public TResult Result => GetResultValue();

    public static BTask<TResult> FromResult(TResult result) { var task = new BTask<TResult>(BTaskScheduler.Main); task.TrySetResult(result); return task; }
    public static BTask<TResult> FromException(Exception exception) { ArgumentNullException.ThrowIfNull(exception); var task = new BTask<TResult>(BTaskScheduler.Main); task.TrySetException(exception); return task; }
    public static BTask<TResult> FromCanceled(BCancellationToken cancellationToken)
    {
        if (!cancellationToken.IsCancellationRequested)
        {
            throw new ArgumentOutOfRangeException(nameof(cancellationToken), "The cancellation token must already be canceled.");
        }
        return CreateCanceled(cancellationToken);
    }
    internal static BTask<TResult> CreateCanceled(BCancellationToken cancellationToken)
    {
        var task = new BTask<TResult>(BTaskScheduler.Main);
        task.TrySetCanceled(cancellationToken);
        return task;
    }

    public static BTask<TResult[]> WhenAll(params BTask<TResult>[] tasks) => BTaskCombinators.WhenAll(tasks);
    public static BTask<TResult[]> WhenAll(IEnumerable<BTask<TResult>> tasks) => BTaskCombinators.WhenAll(tasks);
    public static BTask<BTask<TResult>> WhenAny(params BTask<TResult>[] tasks) => BTaskCombinators.WhenAny(tasks);
    public static BTask<BTask<TResult>> WhenAny(IEnumerable<BTask<TResult>> tasks) => BTaskCombinators.WhenAny(tasks);

    protected internal bool TrySetResult(TResult result)
    {
        // The Pending check keeps a finished task's value from being overwritten.
        if (Status != BTaskStatus.Pending) return false;
        // The value is stored before the base transition posts continuations, so they read it; a
        // faulted or canceled task keeps the default value.
        _result = result;
        return TrySetResult();
    }

    /// <summary>
    /// GetResult throws for any state other than Succeeded, so _result is returned only after a
    /// successful completion.
    /// </summary>
    internal TResult GetResultValue()
    {
        GetResult();
        return _result;
    }
}

public readonly struct BTaskAwaiter<TResult> : IAwaiter<TResult>, INotifyCompletion, ICriticalNotifyCompletion, IBTaskAwaiter
{
    private readonly BTask<TResult> _task;
    internal BTaskAwaiter(BTask<TResult> task) => _task = task;
    public bool IsCompleted => _task.IsCompleted;
    public void OnCompleted(Action continuation) => _task.RegisterContinuation(continuation);
    public void UnsafeOnCompleted(Action continuation) => _task.RegisterContinuation(continuation);
    public TResult GetResult() => _task.GetResultValue();
}
public struct BTaskMethodBuilder<TResult>
{
    private BTaskCompletionSource<TResult> _source;
    private BTaskMethodBuilderCore _core;
    /// <summary>
    /// Each builder owns a fresh typed completion source; a second SetResult or SetException on it
    /// throws.
    /// </summary>
    public static BTaskMethodBuilder<TResult> Create() => new() { _source = new() };
    public BTask<TResult> Task => _source.Task;
    public void SetResult(TResult result) => _source.SetResult(result);
    public void SetException(Exception exception) => _source.SetException(exception);
    public void SetStateMachine(IAsyncStateMachine stateMachine) => _core.SetStateMachine(stateMachine);
    public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => _core.Start(ref stateMachine);
    public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
        where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine => _core.AwaitOnCompleted(ref awaiter, ref stateMachine);
    public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
        where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine => _core.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
}
