using System.Runtime.CompilerServices;

namespace MelreTra;

/// <summary>Marks the awaiters of BTask, BTask&lt;T&gt; and BValueTask&lt;T&gt;.</summary>
public interface IBTaskAwaiter
{
}

/// <summary>
/// State machine handling shared by the BTask method builders. The state machine is boxed once,
/// at its first suspension, and every later continuation resumes that box.
/// </summary>
public struct BTaskMethodBuilderCore
{
    private IAsyncStateMachine? _stateMachine;

    public void SetStateMachine(IAsyncStateMachine stateMachine) => _stateMachine = stateMachine;

    public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => stateMachine.MoveNext();

    public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
        where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
        => awaiter.OnCompleted(Resume(ref stateMachine));

    public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
        where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
        => awaiter.UnsafeOnCompleted(Resume(ref stateMachine));

    private Action Resume<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine
    {
        if (_stateMachine is null)
        {
            IAsyncStateMachine boxed = stateMachine;
            boxed.SetStateMachine(boxed);
            _stateMachine = boxed;
        }
        return _stateMachine.MoveNext;
    }
}
