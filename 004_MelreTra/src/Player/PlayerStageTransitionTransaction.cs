/*
 * Runs a stage switch in three steps, starting the game stage, committing content and completing
 * the transition. On any failure it calls rollback with that failure and then restores the AOT
 * stage, even if rollback throws. The result is returned, not thrown: null on success, the
 * original exception when both recovery steps succeed, or an AggregateException with the original
 * first and the recovery failures after it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace MelreTra.Player;

internal static class PlayerStageTransitionTransaction
{
    internal static async BValueTask<Exception?> ExecuteAsync(
        Action startGameStage,
        Func<BValueTask> commitContent,
        Action completeTransition,
        Func<Exception, BValueTask> rollback,
        Action restoreAotStage)
    {
        ArgumentNullException.ThrowIfNull(startGameStage);
        ArgumentNullException.ThrowIfNull(commitContent);
        ArgumentNullException.ThrowIfNull(completeTransition);
        ArgumentNullException.ThrowIfNull(rollback);
        ArgumentNullException.ThrowIfNull(restoreAotStage);
        try
        {
            // A failure in any of these three steps skips the rest and goes to recovery, so
            // completeTransition runs only after content is committed.
            startGameStage();
            await commitContent();
            completeTransition();
            return null;
        }
        catch (Exception failure)
        {
            List<Exception>? rollbackFailures = null;
            // Each recovery step has its own try so that restoring the AOT stage still happens
            // when rollback fails.
            try { await rollback(failure); }
            catch (Exception exception) { (rollbackFailures ??= new()).Add(exception); }
            try { restoreAotStage(); }
            catch (Exception exception) { (rollbackFailures ??= new()).Add(exception); }
            return rollbackFailures is { Count: > 0 }
                ? new AggregateException("The game-stage transition and rollback both failed.", [failure, .. CollectionsMarshal.AsSpan(rollbackFailures)])
                : failure;
        }
    }
}
