/*
 * Awaiter shapes for await: IsCompleted and GetResult plus both completion-notification
 * interfaces, with a generic form that returns a result.
 */
using System.Runtime.CompilerServices;

namespace MelreTra;

public interface IAwaiter : INotifyCompletion, ICriticalNotifyCompletion
{
    bool IsCompleted { get; }
    void GetResult();
}

public interface IAwaiter<out TResult> : INotifyCompletion, ICriticalNotifyCompletion
{
    bool IsCompleted { get; }
    TResult GetResult();
}
