namespace MelreTra.Instrumentation;

/// <summary>
/// One retained unmanaged allocation recorded by the active inspection backend.
/// </summary>
public sealed record NativeAllocation(long Id, string Category, string Label, long Bytes, DateTimeOffset CreatedAtUtc);

/// <summary>
/// Process-global unmanaged memory tracking. When no inspection backend is present, tracking does not store allocation records.
/// </summary>
public static class NativeMemoryTracker
{
    /// <summary>
    /// Registrations form a stack through _previous. A disposed node keeps its link but has a null
    /// Recorder, so later unlinking skips it.
    /// </summary>
    internal sealed class RecorderRegistration : IDisposable
    {
        internal INativeMemoryRecorder? Recorder;
        private readonly RecorderRegistration? _previous;

        public RecorderRegistration(INativeMemoryRecorder recorder, RecorderRegistration? previous)
        {
            Recorder = recorder;
            _previous = previous;
        }

        public void Dispose()
        {
            lock (Gate)
            {
                // Clearing the recorder first makes outstanding allocations stop reporting to this
                // backend even if the node stays reachable from a newer one.
                Volatile.Write(ref Recorder, null);
                var node = _active;
                // Walks back to the nearest still-live registration, so disposing out of order
                // leaves the newest live backend active, or none.
                while (node is not null && node.Recorder is null)
                    node = node._previous;
                Volatile.Write(ref _active, node);
            }
        }
    }

    /// <summary>
    /// One owned allocation. Dispose exactly once on every path that releases its unmanaged storage.
    /// </summary>
    public sealed class Allocation : IDisposable
    {
        /// <summary>
        /// Shared inert allocation returned when no backend is active; its Resize and Dispose reach
        /// no recorder.
        /// </summary>
        internal static readonly Allocation Empty = new();

        private RecorderRegistration? _registration;
        private long _id;
        private Allocation() { }
        internal Allocation(RecorderRegistration registration, long id)
        {
            _registration = registration;
            _id = id;
        }

        public void Resize(long bytes)
        {
            ArgumentOutOfRangeException.ThrowIfNegative(bytes);
            // Resolves the recorder on each call, so resizes stop reaching a backend once its
            // registration is disposed.
            Volatile.Read(ref _registration)?.Recorder?.Resize(Interlocked.Read(ref _id), bytes);
        }

        public void Dispose()
        {
            // The exchange makes Dispose idempotent: only the first call sees the registration and
            // releases the id.
            var registration = Interlocked.Exchange(ref _registration, null);
            registration?.Recorder?.Release(Interlocked.Exchange(ref _id, 0));
        }
    }

    private static readonly object Gate = new();
    private static RecorderRegistration? _active;

    /// <summary>
    /// Owns process-wide inspection storage for the returned registration lifetime.
    /// </summary>
    public static IDisposable RegisterRecorder(INativeMemoryRecorder recorder)
    {
        ArgumentNullException.ThrowIfNull(recorder);
        lock (Gate)
        {
            var registration = new RecorderRegistration(recorder, _active);
            // The newest registration becomes active and hides older ones until it is disposed.
            Volatile.Write(ref _active, registration);
            return registration;
        }
    }

    /// <summary>Copies the records retained by the active backend.</summary>
    public static NativeAllocation[] Snapshot() =>
        Volatile.Read(ref _active)?.Recorder?.Snapshot() ?? Array.Empty<NativeAllocation>();

    /// <summary>Records and owns one unmanaged allocation.</summary>
    public static Allocation Register(string category, string label, long bytes)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(category);
        ArgumentOutOfRangeException.ThrowIfNegative(bytes);
        // Read once so the recorder and the registration stored in the allocation belong to the
        // same node.
        var registration = Volatile.Read(ref _active);
        var recorder = registration?.Recorder;
        return recorder is null ? Allocation.Empty : new Allocation(registration!, recorder.Register(category, label, bytes));
    }
}
