using System.Diagnostics;

namespace MelreTra.Player;

/// <summary>
/// Owner-managed startup timings that are independent of rendering and native diagnostics.
/// Enablement uses relaxed process state and records nothing unless the owner enables it.
/// </summary>
public static class PlayerStartupPerformanceDiagnostics
{
    private const int MaximumSamples = 128;
    private static readonly object Gate = new();
    private static List<PendingSample>? Samples;
    private static bool _enabled;
    private static int _generation;
    /// <summary>
    /// ThreadStatic gives each thread its own nesting chain, so scopes begun on different threads
    /// never parent each other; Reset zeroes only the calling thread's value.
    /// </summary>
    [ThreadStatic] private static int _parentId;

    /// <summary>Gets or sets whether owner-managed startup timing snapshots are enabled.</summary>
    public static bool Enabled
    {
        get => Volatile.Read(ref _enabled);
        set => Volatile.Write(ref _enabled, value);
    }

    /// <summary>
    /// Clears retained measurements and invalidates every active measurement scope.
    /// Disposing a scope from a previous host run has no effect on the new run.
    /// </summary>
    public static void Reset()
    {
        lock (Gate)
        {
            Samples?.Clear();
            // Ids restart at 1 after Clear, so a scope from before the reset would otherwise
            // complete a new sample with the same id; the generation check in Dispose ignores it
            // instead.
            _generation++;
            _parentId = 0;
        }
    }

    /// <summary>
    /// Snapshots completed measurements only. Active measurements have not yielded a duration
    /// and are therefore never synthesized from the snapshot time or their current parent.
    /// </summary>
    public static PlayerStartupPerformanceSample[] Snapshot
    {
        get
        {
            lock (Gate)
            {
                // Only completed samples are copied, so the snapshot's ids can have gaps where
                // scopes are still running.
                return Samples?
                    .Where(sample => sample.Completed)
                    .Select(sample => new PlayerStartupPerformanceSample(
                        sample.Id,
                        sample.ParentId,
                        sample.Name,
                        sample.Milliseconds))
                    .ToArray()
                    ?? Array.Empty<PlayerStartupPerformanceSample>();
            }
        }
    }

    /// <summary>
    /// Begins a nested measurement. A disabled or capacity-exhausted scope is empty and
    /// never changes the active parent relationship.
    /// </summary>
    public static Scope Begin(string name)
    {
        if (!Enabled)
        {
            return default;
        }

        lock (Gate)
        {
            // Checked again under the lock so that disabling between the first check and the lock
            // records nothing.
            if (!Enabled)
            {
                return default;
            }

            Samples ??= new List<PendingSample>(MaximumSamples);
            // At 128 samples further scopes are default and leave the parent unchanged; completed
            // samples are never removed, so capacity only returns after Reset.
            if (Samples.Count == MaximumSamples)
            {
                return default;
            }

            // Ids are 1-based list positions, which keeps 0 free for the default scope and a root
            // parent: the third Begin gets id 3, stored at index 2.
            var id = Samples.Count + 1;
            var parentId = _parentId;
            Samples.Add(new PendingSample(id, parentId, name));
            _parentId = id;
            return new Scope(id, parentId, _generation, Stopwatch.GetTimestamp());
        }
    }

    /// <summary>Disposable measurement. Default means disabled or over capacity.</summary>
    public readonly struct Scope : IDisposable
    {
        private readonly int id;
        private readonly int parentId;
        private readonly int generation;
        private readonly long started;

        internal Scope(int id, int parentId, int generation, long started)
        {
            this.id = id;
            this.parentId = parentId;
            this.generation = generation;
            this.started = started;
        }

        /// <summary>Completes this measurement once and restores the parent that was active when it began.</summary>
        public void Dispose()
        {
            if (id == 0)
            {
                return;
            }

            lock (Gate)
            {
                // Also rejects ids beyond the list, which can happen once Reset has cleared it.
                if (generation != _generation || Samples is null || id > Samples.Count)
                {
                    return;
                }

                var sample = Samples[id - 1];
                // A second Dispose of the same scope does nothing.
                if (sample.Completed)
                {
                    return;
                }

                sample.Milliseconds = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
                sample.Completed = true;
                // The parent is restored only while this scope is still the innermost one;
                // disposing out of order leaves a newer scope's parent in place.
                if (_parentId == id)
                {
                    _parentId = parentId;
                }
            }
        }
    }

    private sealed class PendingSample
    {
        internal readonly int Id;
        internal readonly int ParentId;
        internal readonly string Name;
        internal bool Completed;
        internal double Milliseconds;

        public PendingSample(int id, int parentId, string name)
        {
            Id = id;
            ParentId = parentId;
            Name = name;
        }
    }
}

/// <summary>
/// A completed, immutable startup measurement. Only completed scopes publish samples;
/// ParentId is zero for a root measurement.
/// </summary>
public readonly record struct PlayerStartupPerformanceSample(
    int Id,
    int ParentId,
    string Name,
    double Milliseconds);
