/*
 * Advances the main BTask scheduler and unwraps results of tasks that have already completed. The
 * Complete overloads never wait: value tasks are converted to BTask, and a pending task throws
 * InvalidOperationException. A finished task returns its result through GetResult, so callers must
 * let the Player update loop run first.
 */
using MelreTra.Platform;

namespace MelreTra.Player;

internal static class PlayerMainThread
{
    internal static void Tick(TimeSpan elapsed) =>
        BTaskScheduler.Main.Tick(elapsed);

    internal static void Complete(BValueTask operation) =>
        Complete(operation.AsBTask());

    internal static TResult Complete<TResult>(BValueTask<TResult> operation) =>
        Complete(operation.AsBTask());

    internal static void Complete(BTask operation)
    {
        ArgumentNullException.ThrowIfNull(operation);
        if (!operation.IsCompleted)
            throw new InvalidOperationException(
                "A pending BTask can only be advanced by the Player Update loop.");
        operation.GetAwaiter().GetResult();
    }

    internal static TResult Complete<TResult>(BTask<TResult> operation)
    {
        ArgumentNullException.ThrowIfNull(operation);
        if (!operation.IsCompleted)
            throw new InvalidOperationException(
                "A pending BTask can only be advanced by the Player Update loop.");
        return operation.GetAwaiter().GetResult();
    }
}
