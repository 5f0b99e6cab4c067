namespace MelreTra.Launcher;

/// <summary>
/// Progress report for one update stage; Percent runs 0 to 100, and null means no measurable
/// fraction, so the form shows a marquee.
/// </summary>
internal sealed record LauncherUpdateProgress(
    string Stage,
    string Message,
    long Completed = 0,
    long Total = 0,
    double? Percent = null,
    string? FilePath = null,
    string? Status = null);

internal sealed record LauncherUpdateFile(string Path, string Sha, long Size);

internal sealed record LauncherUpdateChange(
    string Path,
    LauncherUpdateChangeKind Kind,
    long Size = 0);

internal sealed record LauncherUpdateLocalFile(
    string Path,
    bool Exists,
    string? Sha,
    long Size);
