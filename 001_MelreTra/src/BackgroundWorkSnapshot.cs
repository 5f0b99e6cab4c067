namespace MelreTra;

/// <summary>Point-in-time queue state.</summary>
public readonly record struct BackgroundWorkSnapshot(
    int Pending,
    int Active,
    int WorkerLimit,
    long Completed,
    long Rejected);
