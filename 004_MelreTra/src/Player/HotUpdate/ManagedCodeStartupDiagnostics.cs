/*
 * Collects optional per-phase call counts, byte totals and timings. Enabling installs one shared
 * CounterSet. Measure returns a disposable Measurement whose Dispose adds elapsed Stopwatch ticks,
 * bytes and one call to that phase's Counter through interlocked updates. Snapshot reads the
 * counters into ManagedCodeStartupCounter values in milliseconds, and Reset swaps in a fresh set.
 * While disabled, or before any set exists, Measure returns a default Measurement whose Dispose
 * does nothing.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace MelreTra.Player.HotUpdate;

/// <summary>
/// Immutable copy of one phase's totals, with the tick values already converted to milliseconds.
/// </summary>
public readonly struct ManagedCodeStartupCounter
{
    public ManagedCodeStartupCounter(
        string name,
        long calls,
        long bytes,
        double totalMilliseconds,
        double maximumMilliseconds)
    {
        this.name = name;
        this.calls = calls;
        this.bytes = bytes;
        totalTimeMilliseconds = totalMilliseconds;
        maximumTimeMilliseconds = maximumMilliseconds;
    }

    public string name { get; }
    public long calls { get; }
    public long bytes { get; }
    public double totalTimeMilliseconds { get; }
    public double maximumTimeMilliseconds { get; }
}

/// <summary>
/// Optional startup-only measurements. The probe is disabled by default and
/// each disabled call is one static Boolean read.
/// </summary>
public static class ManagedCodeStartupDiagnostics
{
    /// <summary>
    /// Count must stay last because it sizes the counter array; a new phase needs a member before
    /// Count and a case in Name.
    /// </summary>
    internal enum Phase
    {
        ReleaseValidate,
        PrecompiledValidateAndClaim,
        PrecompiledRegistrationSnapshot,
        PrecompiledImageCopy,
        PrecompiledSha256,
        PrecompiledMetadataAndSymbols,
        PrecompiledValidateLoadedAssemblies,
        PrecompiledClaim,
        RuntimeModuleOrder,
        RuntimeLoadModule,
        RuntimeModuleInitializers,
        RuntimeModuleDiscovery,
        RuntimeGetTypes,
        RuntimeModuleConstructors,
        GateRuntimeLoadSynchronousPrefix,
        GateValidateAndOrderModules,
        GateUnregisterAssemblies,
        GateRegisterAssemblies,
        GatePreparedDomain,
        Count,
    }

    internal sealed class Counter
    {
        internal long Calls;
        internal long Bytes;
        internal long Ticks;
        internal long MaximumTicks;
    }

    private sealed class CounterSet
    {
        /// <summary>
        /// Holds one Counter per Phase value, indexed by (int)phase.
        /// </summary>
        internal readonly Counter[] Counters = [.. Enumerable.Range(0, (int)Phase.Count)
            .Select(_ => new Counter())];
    }

    /// <summary>
    /// Null until the first enable; Reset replaces it, but measurements already started keep their
    /// old Counter, so those completions land in the discarded set.
    /// </summary>
    private static CounterSet? _current;
    /// <summary>
    /// Holds 1 when enabled and 0 when disabled; Measure checks it before touching the set.
    /// </summary>
    private static int _enabled;

    public static bool Enabled
    {
        get => Volatile.Read(ref _enabled) != 0;
        set
        {
            // CompareExchange installs only one set if several threads enable at once; a losing
            // thread's new set is dropped.
            if (value && Volatile.Read(ref _current) is null)
            {
                Interlocked.CompareExchange(ref _current, new CounterSet(), null);
            }
            // Disabling leaves the set in place, so Snapshot still returns what was collected.
            Volatile.Write(ref _enabled, value ? 1 : 0);
        }
    }

    public static void Reset()
    {
        // Before the first enable there is no set, Reset does nothing, and Snapshot returns an
        // empty array.
        if (Volatile.Read(ref _current) is not null)
        {
            Interlocked.Exchange(ref _current, new CounterSet());
        }
    }

    public static ManagedCodeStartupCounter[] Snapshot
    {
        get
        {
            // Each field is read separately, so a snapshot taken during measurement may mix values
            // from before and after a completion.
            CounterSet? set = Volatile.Read(ref _current);
            if (set is null)
            {
                return [];
            }
            var result = new ManagedCodeStartupCounter[set.Counters.Length];
            for (int i = 0; i < result.Length; i++)
            {
                Counter counter = set.Counters[i];
                result[i] = new ManagedCodeStartupCounter(
                    Name((Phase)i),
                    Interlocked.Read(ref counter.Calls),
                    Interlocked.Read(ref counter.Bytes),
                    Milliseconds(Interlocked.Read(ref counter.Ticks)),
                    Milliseconds(Interlocked.Read(ref counter.MaximumTicks)));
            }
            return result;
        }
    }

    /// <summary>
    /// A default Measurement has a null _pending, which makes Dispose a no-op.
    /// </summary>
    internal readonly struct Measurement : IDisposable
    {
        private readonly Pending? _pending;

        public Measurement(Pending? pending) => _pending = pending;

        public void Dispose() => _pending?.Complete();
    }

    internal sealed class Pending
    {
        private readonly Counter _counter;
        private readonly long _bytes;
        private readonly long _started;
        /// <summary>
        /// Set to 1 on the first Complete; copies of a Measurement share one Pending, so disposing
        /// several copies records the call only once.
        /// </summary>
        private int _completed;

        public Pending(Counter counter, long bytes)
        {
            _counter = counter;
            _bytes = bytes;
            _started = Stopwatch.GetTimestamp();
        }

        internal void Complete()
        {
            if (Interlocked.Exchange(ref _completed, 1) != 0)
            {
                return;
            }
            long ticks = Stopwatch.GetTimestamp() - _started;
            Interlocked.Increment(ref _counter.Calls);
            Interlocked.Add(ref _counter.Bytes, _bytes);
            Interlocked.Add(ref _counter.Ticks, ticks);
            // Lock-free maximum: with observed 500 and ticks 700, the swap succeeds if the value
            // is still 500. If another thread stored 800, previous is 800 and the loop stops
            // because 700 < 800.
            long observed = Interlocked.Read(ref _counter.MaximumTicks);
            while (ticks > observed)
            {
                long previous = Interlocked.CompareExchange(ref _counter.MaximumTicks, ticks, observed);
                if (previous == observed)
                {
                    break;
                }
                observed = previous;
            }
        }
    }

    /// <summary>
    /// bytes defaults to 0 for phases that only record time.
    /// </summary>
    internal static Measurement Measure(Phase phase, long bytes = 0)
    {
        if (Volatile.Read(ref _enabled) == 0)
        {
            return default;
        }
        CounterSet? set = Volatile.Read(ref _current);
        return set is null
            ? default
            : new Measurement(new Pending(set.Counters[(int)phase], bytes));
    }

    private static double Milliseconds(long ticks)
    {
        // For example, 25,000 ticks at a frequency of 10,000,000 gives 2.5 ms.
        return ticks * 1000.0 / Stopwatch.Frequency;
    }

    private static string Name(Phase phase)
    {
        // Count and undefined values throw, so every real phase needs its own case.
        return phase switch
        {
            Phase.ReleaseValidate => "runtime.releaseValidate",
            Phase.PrecompiledValidateAndClaim => "precompiled.validateAndClaim",
            Phase.PrecompiledRegistrationSnapshot => "precompiled.registrationSnapshot",
            Phase.PrecompiledImageCopy => "precompiled.imageCopy",
            Phase.PrecompiledSha256 => "precompiled.sha256",
            Phase.PrecompiledMetadataAndSymbols => "precompiled.metadataAndSymbols",
            Phase.PrecompiledValidateLoadedAssemblies => "precompiled.validateLoadedAssemblies",
            Phase.PrecompiledClaim => "precompiled.claim",
            Phase.RuntimeModuleOrder => "runtime.moduleOrder",
            Phase.RuntimeLoadModule => "runtime.loadModule",
            Phase.RuntimeModuleInitializers => "runtime.moduleInitializers",
            Phase.RuntimeModuleDiscovery => "runtime.moduleDiscovery",
            Phase.RuntimeGetTypes => "runtime.getTypes",
            Phase.RuntimeModuleConstructors => "runtime.moduleConstructors",
            Phase.GateRuntimeLoadSynchronousPrefix => "gate.runtimeLoadSynchronousPrefix",
            Phase.GateValidateAndOrderModules => "gate.validateAndOrderModules",
            Phase.GateUnregisterAssemblies => "gate.unregisterAssemblies",
            Phase.GateRegisterAssemblies => "gate.registerAssemblies",
            Phase.GatePreparedDomain => "gate.preparedDomain",
            _ => throw new ArgumentOutOfRangeException(nameof(phase)),
        };
    }
}
