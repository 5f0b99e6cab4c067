using System;

namespace MelreTra.SceneManagement;

/// <summary>Time-sliced unload of an inactive scene and its isolated assets.</summary>
public sealed class SceneUnloadOperation : AsyncOperation
{
    /// <summary>Gets the result reported by the unload callback.</summary>
    public bool succeeded { get; private set; }

    internal SceneUnloadOperation(Func<BCancellationToken, bool> unload)
    {
        ArgumentNullException.ThrowIfNull(unload);
        // Progress goes to 0.1 before the callback runs and to 0.99 after it returns. The loading
        // budget scope is disposed even when the callback throws.
        Start(async cancellationToken =>
        {
            using IDisposable budget = FrameWorkBudget.EnterLoading(cancellationToken);
            SetProgress(0.1f);
            succeeded = await BTask.Run(() => unload(cancellationToken), cancellationToken);
            SetProgress(0.99f);
        });
    }
}
