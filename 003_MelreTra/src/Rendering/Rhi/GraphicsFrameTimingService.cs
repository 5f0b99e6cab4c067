namespace MelreTra.Rendering.Rhi;

/// <summary>End-to-end graphics frame timing captured by the active backend.</summary>
/// <remarks>OpenGL uses <c>GL_TIME_ELAPSED</c>; Vulkan uses queue
/// timestamp queries around the frame submission. Both report the frame GPU
/// span when the next frame can retire the measurement.</remarks>
public readonly record struct GraphicsFrameTiming(
    long Sequence,
    GraphicsBackend Backend,
    double Milliseconds,
    DateTimeOffset CompletedAtUtc,
    string Method);

/// <summary>Process-wide latest-value store for backend GPU timing.</summary>
public static class GraphicsFrameTimingService
{
    private static readonly Lock Gate =
        new();
    private static int _leaseCount;
    private static int _passLeaseCount;
    private static long _sequence;
    private static GraphicsFrameTiming _latest;

    /// <summary>True while at least one diagnostics consumer needs frame timing.</summary>
    public static bool IsEnabled => Volatile.Read(ref _leaseCount) > 0;

    /// <summary>True while a consumer needs retained per-pass samples.</summary>
    public static bool IsPassTimingEnabled =>
        Volatile.Read(ref _passLeaseCount) > 0;

    /// <summary>Most recently completed GPU timing sample.</summary>
    public static GraphicsFrameTiming Latest
    {
        get
        {
            // The struct is read under the gate because the sample is several fields wide and a
            // reader must not see half of a Report write.
            using var _ = Gate.EnterScope();
            return _latest;
        }
    }

    public static IDisposable Acquire()
    {
        return AcquireCore(passes: true);
    }

    /// <summary>Retain only whole-frame GPU timestamps, avoiding self-overhead
    /// from per-pass queries in startup and unlimited-rate loading screens.</summary>
    public static IDisposable AcquireFrameOnly()
    {
        return AcquireCore(passes: false);
    }

    private static IDisposable AcquireCore(bool passes)
    {
        // The lease is created before the counters rise, so a failed allocation leaves both counts
        // unchanged.
        var lease = new TimingLease(passes);
        Interlocked.Increment(ref _leaseCount);
        // Pass leases are counted in both counters, so IsEnabled stays true while pass timing is
        // on.
        if (passes) Interlocked.Increment(ref _passLeaseCount);
        return lease;
    }

    public static void Report(GraphicsBackend backend,
        double milliseconds, string method)
    {
        if (double.IsNaN(milliseconds) ||
            double.IsInfinity(milliseconds) || milliseconds < 0)
            throw new ArgumentOutOfRangeException(nameof(milliseconds));
        ArgumentException.ThrowIfNullOrWhiteSpace(method);
        using var _ = Gate.EnterScope();
        // Sequence numbers are assigned under the gate, so the stored sample always carries the
        // highest number issued so far.
        _latest = new GraphicsFrameTiming(++_sequence,
            backend, milliseconds, DateTimeOffset.UtcNow, method.Trim());
    }

    private sealed class TimingLease(bool passes) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // Only the first Dispose releases the lease; later calls return before touching the
            // counters.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            if (passes) Interlocked.Decrement(ref _passLeaseCount);
            // The clamp keeps IsEnabled from staying false after an unbalanced decrement drives
            // the count below zero.
            if (Interlocked.Decrement(ref _leaseCount) < 0)
                Interlocked.Exchange(ref _leaseCount, 0);
        }
    }
}
