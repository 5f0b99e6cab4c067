/*
 * BValueTask<TResult> holds either an inline result or a BTask<TResult>; a null source means the
 * value has already succeeded with the stored result, which is how default instances behave too.
 * The awaiter copies both fields and reads from whichever one is set. The generic builder creates
 * a completion source only when an await suspends or Task is read before completion. A method that
 * finishes synchronously just records its outcome, and Task turns that record into an inline or
 * prebuilt value. The non-generic BValueTask and its builder always go through BTask and
 * BTaskMethodBuilder.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace MelreTra;

/// <summary>Value-type BTask wrapper for await-heavy APIs.</summary>
[AsyncMethodBuilder(typeof(BValueTaskMethodBuilder<>))]
public readonly struct BValueTask<TResult>
{
    /// <summary>
    /// Null selects the inline path, where _result is the answer and every status property reports
    /// success.
    /// </summary>
    private readonly BTask<TResult> _source;
    private readonly TResult _result;

    public BValueTask(TResult result)
    {
        _source = null;
        _result = result;
    }

    public BValueTask(BTask<TResult> source)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _result = default;
    }

    /// <summary>
    /// With no source these fall back to a completed, successful state, so
    /// default(BValueTask&lt;TResult&gt;) reports Succeeded and yields default(TResult).
    /// </summary>
    public BTaskStatus Status => _source?.Status ?? BTaskStatus.Succeeded;
    public bool IsCompleted => _source?.IsCompleted ?? true;
    public bool IsCompletedSuccessfully => _source?.IsCompletedSuccessfully ?? true;
    public bool IsCanceled => _source?.IsCanceled ?? false;
    public bool IsFaulted => _source?.IsFaulted ?? false;
    public Exception Exception => _source?.Exception;
    /// <summary>
    /// Result goes through the awaiter, so it reads the value the same way an await does.
    /// </summary>
    public TResult Result => GetAwaiter().GetResult();

    public BValueTaskAwaiter<TResult> GetAwaiter() => new BValueTaskAwaiter<TResult>(_source, _result);
    /// <summary>
    /// The inline case allocates a new completed BTask on every call; the source-backed case
    /// returns the existing instance.
    /// </summary>
    public BTask<TResult> AsBTask() => _source ?? BTask<TResult>.FromResult(_result);

    public static BValueTask<TResult> FromResult(TResult result) => new(result);
    public static BValueTask<TResult> FromException(Exception exception) => new(BTask<TResult>.FromException(exception));
    public static BValueTask<TResult> FromCanceled(BCancellationToken cancellationToken) => new(BTask<TResult>.FromCanceled(cancellationToken));

    /// <summary>
    /// The combinators always produce source-backed values, because the combined BTask completes
    /// only as the given tasks do.
    /// </summary>
    public static BValueTask<TResult[]> WhenAll(params BTask<TResult>[] tasks) => new(BTask<TResult>.WhenAll(tasks));
    public static BValueTask<TResult[]> WhenAll(IEnumerable<BTask<TResult>> tasks) => new(BTask<TResult>.WhenAll(tasks));
    public static BValueTask<BTask<TResult>> WhenAny(params BTask<TResult>[] tasks) => new(BTask<TResult>.WhenAny(tasks));
    public static BValueTask<BTask<TResult>> WhenAny(IEnumerable<BTask<TResult>> tasks) => new(BTask<TResult>.WhenAny(tasks));
}

public readonly struct BValueTaskAwaiter<TResult> : IAwaiter<TResult>, INotifyCompletion, ICriticalNotifyCompletion, IBTaskAwaiter
{
    private readonly BTask<TResult> _source;
    private readonly TResult _result;

    internal BValueTaskAwaiter(BTask<TResult> source, TResult result)
    {
        _source = source;
        _result = result;
    }

    public bool IsCompleted => _source?.IsCompleted ?? true;

    public void OnCompleted(Action continuation)
    {
        ArgumentNullException.ThrowIfNull(continuation);
        // No source means the value is already complete, so the continuation is posted to the main
        // scheduler instead of being registered.
        if (_source is null) { BTaskScheduler.Main.Post(continuation); return; }
        _source.RegisterContinuation(continuation);
    }

    public void UnsafeOnCompleted(Action continuation) => OnCompleted(continuation);
    public TResult GetResult() => _source is not null ? _source.GetResultValue() : _result;
}

public struct BValueTaskMethodBuilder<TResult>
{
    /// <summary>
    /// Stays null until AwaitOnCompleted, AwaitUnsafeOnCompleted or an early Task read calls
    /// EnsureSource; once set, all completion is routed through it.
    /// </summary>
    private BValueTaskCompletionSource<TResult> _source;
    private BTaskMethodBuilderCore _core;
    private Exception _failure;
    private BCancellationToken _cancellationToken;
    private TResult _result;
    /// <summary>
    /// Records a synchronous outcome; EnsurePending lets only one outcome be recorded here.
    /// </summary>
    private BTaskStatus _status;

    public static BValueTaskMethodBuilder<TResult> Create() => default;

    public BValueTask<TResult> Task
    {
        get
        {
            // Once a source exists it is the only record of completion, so the local fields are
            // ignored.
            if (_source is not null) return _source.Task;

            // For example, SetResult(5) with no await gives an inline BValueTask holding 5. If
            // Task is read while the status is still pending, a source is created, so a later
            // SetResult goes to that same source.
            return _status switch
            {
                BTaskStatus.Succeeded => new BValueTask<TResult>(_result),
                BTaskStatus.Canceled => new BValueTask<TResult>(BTask<TResult>.CreateCanceled(_cancellationToken)),
                BTaskStatus.Faulted => BValueTask<TResult>.FromException(_failure),
                _ => EnsureSource().Task
            };
        }
    }

    public void SetResult(TResult result)
    {
        // A completed source makes SetResult throw, so a second completion fails on this path as
        // well.
        if (_source is not null)
        {
            _source.SetResult(result);
            return;
        }

        // Throws if an outcome was already recorded locally, before any field is overwritten.
        EnsurePending();
        _result = result;
        _status = BTaskStatus.Succeeded;
    }

    public void SetException(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        if (_source is not null)
        {
            _source.SetException(exception);
            return;
        }

        EnsurePending();
        // A cancellation exception becomes a canceled status carrying its token; any other
        // exception faults the value.
        if (exception is BOperationCanceledException canceled)
        {
            _cancellationToken = canceled.CancellationToken;
            _status = BTaskStatus.Canceled;
            return;
        }

        _failure = exception;
        _status = BTaskStatus.Faulted;
    }

    public void SetStateMachine(IAsyncStateMachine stateMachine) => _core.SetStateMachine(stateMachine);
    public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine
        => _core.Start(ref stateMachine);

    public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
        where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
    {
        // The source must exist before suspending, so the Task read after Start returns the object
        // that the resumed method later completes.
        EnsureSource();
        _core.AwaitOnCompleted(ref awaiter, ref stateMachine);
    }

    public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
        where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
    {
        EnsureSource();
        _core.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
    }

    /// <summary>
    /// Lazily creates the completion source, which is bound to BTaskScheduler.Main.
    /// </summary>
    private BValueTaskCompletionSource<TResult> EnsureSource() => _source ??= new BValueTaskCompletionSource<TResult>();
    private readonly void EnsurePending()
    {
        if (_status != BTaskStatus.Pending) throw new InvalidOperationException("The BValueTask builder has already completed.");
    }
}

/// <summary>
/// The completion source is itself the BTask, and Task only wraps this instance.
/// </summary>
public sealed class BValueTaskCompletionSource : BTask
{
    public BValueTaskCompletionSource() : base(BTaskScheduler.Main, BTaskStatus.Pending) { }
    public BValueTask Task => new(this);
    /// <summary>
    /// Set methods throw on a second completion, while the Try methods report it by returning
    /// false.
    /// </summary>
    public void SetResult() { if (!TrySetResult()) throw AlreadyCompleted(); }
    public void SetException(Exception exception) { if (!TrySetException(exception)) throw AlreadyCompleted(); }
    public void SetCanceled(BCancellationToken cancellationToken = default) { if (!TrySetCanceled(cancellationToken)) throw AlreadyCompleted(); }
    public new bool TrySetResult() => base.TrySetResult();
    public new bool TrySetException(Exception exception) => base.TrySetException(exception);
    public new bool TrySetCanceled(BCancellationToken cancellationToken = default) => base.TrySetCanceled(cancellationToken);
    private static InvalidOperationException AlreadyCompleted() => new("The BValueTask completion source has already completed.");
}

/// <summary>
/// Same pattern as the non-generic source, but with a result value.
/// </summary>
public sealed class BValueTaskCompletionSource<TResult> : BTask<TResult>
{
    public BValueTaskCompletionSource() : base(BTaskScheduler.Main, BTaskStatus.Pending) { }
    public BValueTask<TResult> Task => new(this);
    public void SetResult(TResult result) { if (!TrySetResult(result)) throw AlreadyCompleted(); }
    public void SetException(Exception exception) { if (!TrySetException(exception)) throw AlreadyCompleted(); }
    public void SetCanceled(BCancellationToken cancellationToken = default) { if (!TrySetCanceled(cancellationToken)) throw AlreadyCompleted(); }
    public new bool TrySetResult(TResult result) => base.TrySetResult(result);
    public new bool TrySetException(Exception exception) => base.TrySetException(exception);
    public new bool TrySetCanceled(BCancellationToken cancellationToken = default) => base.TrySetCanceled(cancellationToken);
    private static InvalidOperationException AlreadyCompleted() => new("The BValueTask completion source has already completed.");
}

/// <summary>Value-type wrapper for a BTask without a result; the default value is already completed.</summary>
[AsyncMethodBuilder(typeof(BValueTaskMethodBuilder))]
public readonly struct BValueTask
{
    /// <summary>
    /// Null in default instances, which AsBTask maps to BTask.CompletedTask.
    /// </summary>
    private readonly BTask _source;

    public BValueTask(BTask source) => _source = source ?? throw new ArgumentNullException(nameof(source));

    public static BValueTask CompletedTask => default;
    public bool IsCompleted => _source?.IsCompleted ?? true;
    public bool IsCompletedSuccessfully => _source?.IsCompletedSuccessfully ?? true;
    /// <summary>
    /// Awaiting goes through AsBTask, so a default value awaits BTask.CompletedTask.
    /// </summary>
    public BTaskAwaiter GetAwaiter() => AsBTask().GetAwaiter();
    public BTask AsBTask() => _source ?? BTask.CompletedTask;
}

/// <summary>
/// Unlike the generic builder, this one has no synchronous fast path: every call forwards to a
/// BTaskMethodBuilder, and Task always wraps its BTask.
/// </summary>
public struct BValueTaskMethodBuilder
{
    private BTaskMethodBuilder _builder;
    public static BValueTaskMethodBuilder Create() => new() { _builder = BTaskMethodBuilder.Create() };
    public BValueTask Task => new(_builder.Task);
    public void SetResult() => _builder.SetResult();
    public void SetException(Exception exception) => _builder.SetException(exception);
    public void SetStateMachine(IAsyncStateMachine stateMachine) => _builder.SetStateMachine(stateMachine);
    public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => _builder.Start(ref stateMachine);
    public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
        where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine => _builder.AwaitOnCompleted(ref awaiter, ref stateMachine);
    public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
        where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine => _builder.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
}
