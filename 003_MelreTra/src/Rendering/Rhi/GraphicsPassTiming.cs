namespace MelreTra.Rendering.Rhi;

/// <summary>GPU duration for one executor-visible render pass.</summary>
public readonly record struct GraphicsPassTiming(
    long Frame,
    GraphicsBackend Backend,
    string Name,
    double Milliseconds);

/// <summary>Recent per-pass GPU timings for diagnostics callers.</summary>
/// <remarks>Latest-value-only timing is enough for the HUD's percentage, but a
/// panel needs the previous captured frames to draw trends. Callers copy the
/// bounded history under the owner lock and retain no backend resources.</remarks>
public static class GraphicsPassTimingService
{
    private const int MaxSamples = 512;
    private static readonly object Gate = new();
    private static readonly Queue<GraphicsPassTiming> Samples = new();
    private static long _version;

    public static long Version
    {
        get { lock (Gate) return _version; }
    }

    public static GraphicsPassTiming[] Snapshot() => Snapshot(out _);

    public static GraphicsPassTiming[] Snapshot(out long version)
    {
        lock (Gate)
        {
            // The version and the array are taken under the same lock, so the version matches
            // exactly the samples returned.
            version = _version;
            return Samples.ToArray();
        }
    }

    public static void Report(GraphicsPassTiming timing)
    {
        if (double.IsNaN(timing.Milliseconds) ||
            double.IsInfinity(timing.Milliseconds) ||
            timing.Milliseconds < 0)
            throw new ArgumentOutOfRangeException(nameof(timing));
        lock (Gate)
        {
            // The queue keeps only the newest 512 samples; once full, each report drops the oldest
            // one.
            Samples.Enqueue(timing);
            while (Samples.Count > MaxSamples) Samples.Dequeue();
            // The version rises on every report, even when the queue is full, so callers can
            // compare versions to spot new data without copying.
            ++_version;
        }
    }
}
