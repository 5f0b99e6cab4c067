/*
 * A public static facade that forwards each call unchanged to internal Player helpers. The
 * Complete overloads return the result of a task only if it has already finished, and throw if it
 * is still pending. TryCompleteShutdown hands a shutdown task, an update callback and an update
 * cap to the shutdown drain. RunTransitionAsync runs a stage change as a transaction with rollback
 * and restore callbacks.
 */
using MelreTra.Platform;
using MelreTra.Rendering;

namespace MelreTra.Player;

public static class PlayerExecution
{
    public static void Complete(BTask operation) =>
        PlayerMainThread.Complete(operation);

    public static void Complete(BValueTask operation) =>
        PlayerMainThread.Complete(operation);

    public static TResult Complete<TResult>(BTask<TResult> operation) =>
        PlayerMainThread.Complete(operation);

    public static TResult Complete<TResult>(BValueTask<TResult> operation) =>
        PlayerMainThread.Complete(operation);

    /// <summary>
    /// The two TryCompleteShutdown overloads differ only in their fourth argument: a callback that
    /// receives the failure, or a diagnostic phase name. Both default the update cap to 1000.
    /// </summary>
    public static bool TryCompleteShutdown(
        BTask operation,
        Action<TimeSpan> runtimeUpdate,
        string owner,
        Action<Exception> reportFailure,
        int maximumUpdateCount = 1000) =>
        PlayerRuntimeShutdownDrain.TryComplete(
            operation,
            runtimeUpdate,
            owner,
            reportFailure,
            maximumUpdateCount);

    public static bool TryCompleteShutdown(
        BTask operation,
        Action<TimeSpan> runtimeUpdate,
        string owner,
        string diagnosticPhase,
        int maximumUpdateCount = 1000) =>
        PlayerRuntimeShutdownDrain.TryComplete(
            operation,
            runtimeUpdate,
            owner,
            diagnosticPhase,
            maximumUpdateCount);

    /// <summary>
    /// The five callbacks are passed to the transaction helper in the same order, and its
    /// BValueTask&lt;Exception?&gt; is returned as is.
    /// </summary>
    public static BValueTask<Exception?> RunTransitionAsync(
        Action startNextStage,
        Func<BValueTask> commitContent,
        Action completeTransition,
        Func<Exception, BValueTask> rollback,
        Action restorePreviousStage) =>
        PlayerStageTransitionTransaction.ExecuteAsync(
            startNextStage,
            commitContent,
            completeTransition,
            rollback,
            restorePreviousStage);
}
