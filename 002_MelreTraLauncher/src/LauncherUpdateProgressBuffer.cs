/*
 * Holds only the newest update progress report, so a consumer can poll and read it at its own
 * pace. Interlocked swaps keep reports from several threads and the consumer's reads from tearing.
 */
using System.Diagnostics.CodeAnalysis;

namespace MelreTra.Launcher;

internal sealed class LauncherUpdateProgressBuffer
    : IProgress<LauncherUpdateProgress>
{
    private LauncherUpdateProgress? _latest;

    public void Report(LauncherUpdateProgress value)
        => Interlocked.Exchange(ref _latest, value);

    public bool TryTake(
        [NotNullWhen(true)] out LauncherUpdateProgress? progress)
    {
        // Taking the report also empties the slot, so each report is returned at most once.
        progress = Interlocked.Exchange(ref _latest, null);
        return progress is not null;
    }

    public void Clear()
        => Interlocked.Exchange(ref _latest, null);
}
