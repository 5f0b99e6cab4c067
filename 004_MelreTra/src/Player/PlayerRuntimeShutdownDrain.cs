/*
 * Drives a pending shutdown operation to completion on the calling thread by repeatedly invoking
 * the runtime Update callback with zero elapsed time, up to a cap. It returns false when an update
 * throws or the cap is reached, and true once the operation has finished, reporting any failure
 * through the supplied callback. The first overload routes failures to an error log prefixed with
 * the phase label.
 */
using System;

namespace MelreTra.Player;

internal static class PlayerRuntimeShutdownDrain
{
    internal const int DefaultMaximumUpdateCount = 1000;

    internal static bool TryComplete(
        BTask operation,
        Action<TimeSpan> runtimeUpdate,
        string owner,
        string diagnosticPhase,
        int maximumUpdateCount = DefaultMaximumUpdateCount)
    {
        return TryComplete(operation, runtimeUpdate, owner, exception => Debug.LogError($"{diagnosticPhase}: {exception}"), maximumUpdateCount);
    }

    internal static bool TryComplete(
        BTask operation,
        Action<TimeSpan> runtimeUpdate,
        string owner,
        Action<Exception> reportFailure,
        int maximumUpdateCount = DefaultMaximumUpdateCount)
    {
        ArgumentNullException.ThrowIfNull(operation);
        ArgumentNullException.ThrowIfNull(runtimeUpdate);
        ArgumentException.ThrowIfNullOrWhiteSpace(owner);
        ArgumentNullException.ThrowIfNull(reportFailure);
        if (maximumUpdateCount <= 0)
            throw new ArgumentOutOfRangeException(nameof(maximumUpdateCount));

        // Each pass pumps one Update while the operation is still pending, so with the default cap
        // of 1000 at most 1000 updates run; an operation already complete runs none.
        for (int update = 0; update < maximumUpdateCount && !operation.IsCompleted; update++)
            try
            {
                runtimeUpdate(TimeSpan.Zero);
            }
            catch (Exception updateFailure)
            {
                // The first throwing Update ends the drain at once, wrapping the cause with the
                // owner name.
                reportFailure(new InvalidOperationException(
                    owner + " shutdown could not be advanced by its runtime Update callback.", updateFailure));
                return false;
            }

        if (!operation.IsCompleted)
        {
            reportFailure(new TimeoutException(
                $"{owner} shutdown is still pending after {maximumUpdateCount} runtime Update callbacks."));
            return false;
        }

        try
        {
            // A cancelled operation counts as finished and is not reported, while any other fault
            // is reported but still returns true because the operation is no longer pending.
            operation.GetAwaiter().GetResult();
        }
        catch (BOperationCanceledException)
        {
        }
        catch (Exception failure)
        {
            reportFailure(failure);
        }

        return true;
    }
}
