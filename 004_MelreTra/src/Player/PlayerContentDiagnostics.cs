namespace MelreTra.Player;

/// <summary>Hosted tooling hook for opt-in content counters.</summary>
public static class PlayerContentDiagnostics
{
    /// <summary>Replaces the snapshot producer; a null producer returns the disabled inert snapshot.</summary>
    public static Func<PlayerContentPerformanceSnapshot>? Capture { get; set; }

    /// <summary>Captures one snapshot of the content counters.</summary>
    public static PlayerContentPerformanceSnapshot Snapshot => Capture?.Invoke()
        ?? new PlayerContentPerformanceSnapshot(false, []);
}

/// <summary>A read-only copy of installed content-read counters.</summary>
public sealed record PlayerContentPerformanceSnapshot(
    bool Enabled,
    PlayerContentPerformanceCounter[] Counters);

/// <summary>One aggregate content-read counter family.</summary>
public sealed record PlayerContentPerformanceCounter(
    string Name,
    long Calls,
    long Bytes,
    double TotalMilliseconds,
    double MaximumMilliseconds);
