/*
 * Implements a single-threaded, promise-style task. Its state lives in plain fields, and
 * continuations are never invoked where the task completes but are handed to its BTaskScheduler
 * through Post. A task starts Pending and moves once to Succeeded, Faulted or Canceled through
 * TryComplete. At that moment every stored continuation is posted and both slots are cleared,
 * while continuations registered afterwards are posted straight away. The factories, Delay, Run
 * and WhenAll/WhenAny build tasks on BTaskScheduler.Main, and the awaiter and method builder let
 * async methods return and await them.
 */
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;

namespace MelreTra;

/// <summary>
/// Lightweight single-threaded task for MelreTra's owned main-thread execution.
/// </summary>
[AsyncMethodBuilder(typeof(BTaskMethodBuilder))]
public class BTask
{
    private readonly BTaskScheduler _scheduler;
    /// <summary>
    /// The first continuation has its own field so a single awaiter needs no list;
    /// _additionalContinuations is created only when a second one arrives.
    /// </summary>
    private Action? _firstContinuation;
    private List<Action>? _additionalContinuations;
    private ExceptionDispatchInfo? _failure;
    private BCancellationToken _cancellationToken;
    private BTaskStatus _status;

    /// <summary>
    /// A non-Pending status yields a task that is already finished without passing through
    /// TryComplete, as CompletedTask does; a null scheduler is rejected.
    /// </summary>
    protected internal BTask(BTaskScheduler scheduler, BTaskStatus status = BTaskStatus.Pending)
    {
        _scheduler = scheduler ?? throw new ArgumentNullException(nameof(scheduler));
        _status = status;
    }

    /// <summary>A task that has already completed successfully.</summary>
    public static BTask CompletedTask { get; } = new(BTaskScheduler.Main, BTaskStatus.Succeeded);

    public BTaskStatus Status => _status;
    public bool IsCompleted => _status != BTaskStatus.Pending;
    public bool IsCompletedSuccessfully => _status == BTaskStatus.Succeeded;
    public bool IsCanceled => _status == BTaskStatus.Canceled;
    public bool IsFaulted => _status == BTaskStatus.Faulted;
    public Exception? Exception => _failure?.SourceException;

    /// <summary>Returns an awaiter that can schedule its caller on the owning scheduler.</summary>
    public BTaskAwaiter GetAwaiter() => new(this);
    /// <summary>
    /// Goes through TrySetException, so passing a BOperationCanceledException here yields a
    /// Canceled task, not a Faulted one.
    /// </summary>
    public static BTask FromException(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        var task = new BTask(BTaskScheduler.Main);
        task.TrySetException(exception);
        return task;
    }
    /// <summary>
    /// Accepts only a token whose cancellation was already requested; CreateCanceled skips that
    /// check for internal callers.
    /// </summary>
    public static BTask FromCanceled(BCancellationToken cancellationToken)
    {
        if (!cancellationToken.IsCancellationRequested)
        {
            throw new ArgumentOutOfRangeException(nameof(cancellationToken), "The cancellation token must already be canceled.");
        }
        return CreateCanceled(cancellationToken);
    }
    internal static BTask CreateCanceled(BCancellationToken cancellationToken)
    {
        var task = new BTask(BTaskScheduler.Main);
        task.TrySetCanceled(cancellationToken);
        return task;
    }
    public static BTask<TResult> FromResult<TResult>(TResult result) => BTask<TResult>.FromResult(result);
    public static BTask<TResult> FromException<TResult>(Exception exception) => BTask<TResult>.FromException(exception);
    public static BTask<TResult> FromCanceled<TResult>(BCancellationToken cancellationToken) => BTask<TResult>.FromCanceled(cancellationToken);
    public static BTask Delay(TimeSpan delay, BCancellationToken cancellationToken = default) => BTaskScheduler.Main.ScheduleDelay(delay, cancellationToken);
    public static BTask Delay(int millisecondsDelay, BCancellationToken cancellationToken = default) => Delay(TimeSpan.FromMilliseconds(millisecondsDelay), cancellationToken);
    public static BTask Yield() => Delay(TimeSpan.Zero);
    public static BTask Run(Action action, BCancellationToken cancellationToken = default) => BTaskScheduler.Main.Schedule(action, cancellationToken);
    public static BTask<TResult> Run<TResult>(Func<TResult> function, BCancellationToken cancellationToken = default) => BTaskScheduler.Main.Schedule(function, cancellationToken);
    /// <summary>
    /// The null check runs outside the async RunDeferred, so a null function throws at the call
    /// site instead of producing a faulted task.
    /// </summary>
    public static BTask Run(Func<BTask> function, BCancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(function);
        return RunDeferred(function, cancellationToken);
    }
    public static BTask Run(Func<BValueTask> function, BCancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(function);
        return RunDeferred(function, cancellationToken);
    }
    public static BTask WhenAll(params BTask[] tasks)
    {
        ArgumentNullException.ThrowIfNull(tasks);
        Validate(tasks);
        return WhenAllCore(tasks, ownsSnapshot: false);
    }
    public static BTask WhenAll(IEnumerable<BTask> tasks) => WhenAllCore(Materialize(tasks), ownsSnapshot: true);
    /// <summary>
    /// ownsSnapshot says whether values is already a private array; otherwise it is copied once,
    /// before the first continuation is registered, and later elements are read from the copy.
    /// </summary>
    private static BTask WhenAllCore(BTask[] values, bool ownsSnapshot)
    {
        if (values.Length == 0) return CompletedTask;
        BTaskCompletionSource? source = new(); int remaining = values.Length; List<Exception>? failures = null;
        bool canceled = false; BCancellationToken cancellationToken = default;
        bool ownsArray = ownsSnapshot;
        for (int index = 0; index < values.Length; index++)
        {
            BTask task = values[index];
            // Finished inputs are counted inline, so if every input is complete the returned task
            // is finished before WhenAllCore returns.
            if (task.IsCompleted)
            {
                CompleteIndependent(task);
                continue;
            }
            if (!ownsArray)
            {
                values = values.ToArray();
                ownsArray = true;
                task = values[index];
            }
            // task is declared inside the loop body, so each lambda captures its own element; a
            // task listed twice is registered and counted twice.
            task.RegisterContinuation(() => CompleteIndependent(task));
        }
        return source.Task;

        // Runs once per element, inline or from a posted continuation; only the call that brings
        // remaining to zero completes the combined task.
        void CompleteIndependent(BTask task)
        {
            try { task.GetResult(); }
            catch (BOperationCanceledException ex) { canceled = true; cancellationToken = ex.CancellationToken; }
            catch (Exception ex) { (failures ??= []).Add(ex); }
            if (--remaining > 0) return;
            // Faults outrank cancellation: with inputs that fault, cancel and succeed, remaining
            // goes 3, 2, 1, 0 and the result faults with that one exception unwrapped. Two or more
            // faults become an AggregateException, and cancellation wins only without faults,
            // using the last canceled token seen.
            if (failures is { Count: > 0 }) source.TrySetException(failures.Count == 1 ? failures[0] : new AggregateException(failures));
            else if (canceled) source.TrySetCanceled(cancellationToken);
            else source.TrySetResult();
        }
    }
    public static BTask<BTask> WhenAny(params BTask[] tasks)
    {
        ArgumentNullException.ThrowIfNull(tasks);
        Validate(tasks);
        return WhenAnyCore(tasks, "tasks", ownsSnapshot: false);
    }
    public static BTask<BTask> WhenAny(IEnumerable<BTask> tasks) => WhenAnyCore(Materialize(tasks), "tasks", ownsSnapshot: true);
    private static BTask<BTask> WhenAnyCore(BTask[] values, string parameterName, bool ownsSnapshot)
    {
        if (values.Length == 0) throw new ArgumentException("At least one task is required.", parameterName);
        // The first already completed task in array order wins at once, whatever its own status,
        // since the result only reports which task finished.
        foreach (BTask task in values) if (task.IsCompleted) return BTask<BTask>.FromResult(task);
        if (!ownsSnapshot) values = [.. values];
        BTaskCompletionSource<BTask> source = new();
        bool won = false;
        // The shared won flag lets only the first continuation to run set the result; the others
        // return early. The returned task succeeds even when the winner faulted or was canceled.
        foreach (BTask task in values) task.RegisterContinuation(() => { if (won) return; won = true; source.TrySetResult(task); });
        return source.Task;
    }
    public static BTask<TResult[]> WhenAll<TResult>(params BTask<TResult>[] tasks) => BTask<TResult>.WhenAll(tasks);
    public static BTask<TResult[]> WhenAll<TResult>(IEnumerable<BTask<TResult>> tasks) => BTask<TResult>.WhenAll(tasks);
    public static BTask<BTask<TResult>> WhenAny<TResult>(params BTask<TResult>[] tasks) => BTask<TResult>.WhenAny(tasks);
    public static BTask<BTask<TResult>> WhenAny<TResult>(IEnumerable<BTask<TResult>> tasks) => BTask<TResult>.WhenAny(tasks);

    internal BTaskScheduler Scheduler => _scheduler;

    /// <summary>
    /// On a finished task the continuation is posted at once instead of stored, so it still runs
    /// through the scheduler.
    /// </summary>
    internal void RegisterContinuation(Action continuation)
    {
        ArgumentNullException.ThrowIfNull(continuation);
        if (IsCompleted)
        {
            _scheduler.Post(continuation);
            return;
        }
        if (_firstContinuation == null)
        {
            _firstContinuation = continuation;
            return;
        }
        (_additionalContinuations ??= []).Add(continuation);
    }

    /// <summary>
    /// Drops each stored continuation that BTaskScheduler.CallbackReferencesAnyAssembly matches and
    /// returns whether any went. If only the first slot is cleared, a later registration refills
    /// it, and ScheduleContinuations posts that slot ahead of the list.
    /// </summary>
    internal bool RemoveContinuationsReferencing(IReadOnlySet<System.Reflection.Assembly> assemblies)
    {
        bool removed = false;
        if (_firstContinuation != null && BTaskScheduler.CallbackReferencesAnyAssembly(_firstContinuation, assemblies))
        {
            _firstContinuation = null;
            removed = true;
        }
        if (_additionalContinuations != null)
        {
            removed |= _additionalContinuations.RemoveAll(continuation => BTaskScheduler.CallbackReferencesAnyAssembly(continuation, assemblies)) > 0;
            if (_additionalContinuations.Count == 0) _additionalContinuations = null;
        }
        return removed;
    }

    internal bool HasContinuations => _firstContinuation != null || _additionalContinuations is { Count: > 0 };

    /// <summary>Completes the task successfully.</summary>
    protected internal bool TrySetResult() => TryComplete(BTaskStatus.Succeeded, failure: null, default);
    /// <summary>Faults or cancels the task, depending on whether the exception represents cancellation.</summary>
    protected internal bool TrySetException(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        // A BOperationCanceledException is not captured as a failure; the task becomes Canceled
        // with that exception's token.
        return exception is BOperationCanceledException canceled
            ? TryComplete(BTaskStatus.Canceled, failure: null, canceled.CancellationToken)
            : TryComplete(BTaskStatus.Faulted, ExceptionDispatchInfo.Capture(exception), default);
    }
    /// <summary>Completes the task in the canceled state.</summary>
    protected internal bool TrySetCanceled(BCancellationToken cancellationToken) => TryComplete(BTaskStatus.Canceled, failure: null, cancellationToken);
    /// <summary>
    /// Never waits: Pending throws InvalidOperationException, Canceled throws a new
    /// BOperationCanceledException with the stored token, and Faulted rethrows the captured
    /// exception with its original stack trace.
    /// </summary>
    internal void GetResult()
    {
        switch (_status)
        {
            case BTaskStatus.Succeeded: return;
            case BTaskStatus.Canceled: throw new BOperationCanceledException(_cancellationToken);
            case BTaskStatus.Faulted: _failure!.Throw(); return;
            default: throw new InvalidOperationException("The BTask has not completed.");
        }
    }
    private bool TryComplete(BTaskStatus status, ExceptionDispatchInfo? failure, BCancellationToken cancellationToken)
    {
        // Makes completion one-shot; a second attempt returns false and changes nothing, which the
        // completion source's Set methods turn into an exception.
        if (_status != BTaskStatus.Pending) return false;
        _status = status;
        _failure = failure;
        _cancellationToken = cancellationToken;
        ScheduleContinuations();
        return true;
    }
    /// <summary>
    /// Posts the first slot before the list, then clears both so each continuation is posted only
    /// once.
    /// </summary>
    private void ScheduleContinuations()
    {
        if (_firstContinuation != null) _scheduler.Post(_firstContinuation);
        if (_additionalContinuations != null)
        {
            foreach (Action continuation in _additionalContinuations) _scheduler.Post(continuation);
        }
        _firstContinuation = null;
        _additionalContinuations = null;
    }
    private static BTask[] Materialize(IEnumerable<BTask> tasks) { ArgumentNullException.ThrowIfNull(tasks); BTask[] values = tasks.ToArray(); Validate(values); return values; }
    private static void Validate(BTask[] tasks) { foreach (BTask task in tasks) if (task == null!) throw new ArgumentException("The task collection contains a null task.", nameof(tasks)); }
    /// <summary>
    /// Awaiting Yield first makes the function start later on the scheduler rather than inside Run;
    /// the token is checked only after that yield.
    /// </summary>
    private static async BTask RunDeferred(Func<BTask> function, BCancellationToken cancellationToken)
    {
        await Yield(); cancellationToken.ThrowIfCancellationRequested(); await function();
    }
    private static async BTask RunDeferred(Func<BValueTask> function, BCancellationToken cancellationToken)
    {
        await Yield(); cancellationToken.ThrowIfCancellationRequested(); await function();
    }
}

/// <summary>
/// Both callbacks register on the task, so an awaiting method resumes through the task's scheduler,
/// never inline at completion.
/// </summary>
public readonly struct BTaskAwaiter : IAwaiter, INotifyCompletion, ICriticalNotifyCompletion, IBTaskAwaiter
{
    private readonly BTask _task;
    internal BTaskAwaiter(BTask task) => _task = task;
    public bool IsCompleted => _task.IsCompleted;
    public void OnCompleted(Action continuation) => _task.RegisterContinuation(continuation);
    public void UnsafeOnCompleted(Action continuation) => _task.RegisterContinuation(continuation);
    public void GetResult() => _task.GetResult();
}
public struct BTaskMethodBuilder
{
    private BTaskCompletionSource _source;
    private BTaskMethodBuilderCore _core;
    /// <summary>
    /// Each builder gets a fresh completion source that is the async method's task; running the
    /// state machine is left to BTaskMethodBuilderCore.
    /// </summary>
    public static BTaskMethodBuilder Create() => new() { _source = new() };
    public BTask Task => _source.Task;
    public void SetResult() => _source.SetResult();
    public void SetException(Exception exception) => _source.SetException(exception);
    public void SetStateMachine(IAsyncStateMachine stateMachine) => _core.SetStateMachine(stateMachine);
    public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => _core.Start(ref stateMachine);
    public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
        where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine => _core.AwaitOnCompleted(ref awaiter, ref stateMachine);
    public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
        where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine => _core.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
}
