/*
 * Runs the runtime initializer callbacks supplied by RuntimeTypeCache in a fixed phase order and
 * tells RuntimeLifecycle when each phase is reached. A session runs each callback at most once
 * until it is disposed or forgets that callback's assembly, and a call can be limited to chosen
 * assemblies. InitializeThrough, ReleaseForHostHandoff and Dispose require the owning thread,
 * which can be handed to another thread only before BeforeSceneLoad has been notified.
 * RuntimePackageState keeps case-insensitive enabled flags per package, with capture and restore
 * of the whole table.
 */
using System.Reflection;

namespace MelreTra;

internal readonly record struct RuntimeInitializationEntry(
    RuntimeInitializeLoadType Phase,
    Action Callback,
    string Description,
    int MetadataToken);

public sealed class RuntimeInitializationSession : IDisposable
{
    /// <summary>
    /// Array position is the phase order; requesting a phase runs every earlier phase first.
    /// </summary>
    private static readonly RuntimeInitializeLoadType[] Phases =
    [
        RuntimeInitializeLoadType.SubsystemRegistration,
        RuntimeInitializeLoadType.AfterAssembliesLoaded,
        RuntimeInitializeLoadType.BeforeSplashScreen,
        RuntimeInitializeLoadType.BeforeSceneLoad,
        RuntimeInitializeLoadType.AfterSceneLoad,
    ];

    private bool _disposed;
    private readonly HashSet<Action> _initialized = new();
    private readonly HashSet<RuntimeInitializeLoadType> _notified = new();
    /// <summary>
    /// Zero marks a released session; managed thread ids are never zero, so CheckOwner fails on
    /// every thread until one claims it.
    /// </summary>
    private int _ownerThread = Environment.CurrentManagedThreadId;

    internal RuntimeInitializationSession()
    {
    }

    public void InitializeThrough(
        RuntimeInitializeLoadType phase,
        IEnumerable<Assembly>? assemblies = null)
    {
        CheckOwner();
        ObjectDisposedException.ThrowIf(_disposed, this);
        var phaseIndex = Array.IndexOf(Phases, phase);
        if (phaseIndex < 0)
            throw new ArgumentOutOfRangeException(nameof(phase));
        var selected = assemblies?.ToHashSet();
        // An explicitly empty selection has nothing to initialize.
        if (selected is { Count: 0 })
            return;
        // Example: InitializeThrough(BeforeSplashScreen) walks indices 0 to 2; a later call for
        // AfterSceneLoad revisits 0 to 2, running only callbacks not yet run, then 3 and 4.
        // Disposal inside a callback stops the walk.
        for (var index = 0; index <= phaseIndex && !_disposed; index++)
        {
            var currentPhase = Phases[index];
            var started = false;
            foreach (var entry in RuntimeTypeCache.GetRuntimeInitializers(currentPhase))
            {
                if (_disposed)
                    break;
                if (selected is not null
                    && !selected.Contains(entry.Callback.Method.Module.Assembly))
                {
                    continue;
                }
                // The delegate is the identity, so a callback skipped by an assembly filter can
                // still run in a later call without that filter.
                if (!_initialized.Add(entry.Callback))
                    continue;
                started = true;
                // A failing callback is logged and the phase continues, and it stays marked as
                // run.
                try { entry.Callback(); }
                catch (Exception exception)
                {
                    Debug.LogError($"runtime initialization {currentPhase} callback {entry.Description} failed: {exception.Message}");
                }
            }
            // The non-short-circuit | always records the phase; notification fires when the phase
            // is first reached or when it ran new callbacks.
            if (!_disposed && (_notified.Add(currentPhase) | started))
                RuntimeLifecycle.NotifyInitialization(currentPhase);
        }
    }

    /// <summary>
    /// Dropping these callbacks lets initializers from those assemblies run again in this session.
    /// </summary>
    internal void ForgetAssemblies(IReadOnlySet<Assembly> assemblies)
        => _initialized.RemoveWhere(callback => assemblies.Contains(callback.Method.Module.Assembly));

    internal void ReleaseForHostHandoff()
    {
        CheckOwner();
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A runtime whose scenes have entered or passed through custom start
        // owns thread-affine work queues until those scenes stop.
        if (_notified.Contains(RuntimeInitializeLoadType.BeforeSceneLoad))
            throw new InvalidOperationException(
                "A runtime with initialized scenes cannot change execution threads.");
        Volatile.Write(ref _ownerThread, 0);
    }

    internal void ClaimHostHandoff()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var current = Environment.CurrentManagedThreadId;
        // Claims only a released session; a repeat claim by the owning thread is a no-op, and any
        // other thread throws.
        var observed = Interlocked.CompareExchange(ref _ownerThread, current, 0);
        if (observed != 0 && observed != current)
            throw new InvalidOperationException(
                "The runtime initialization lifetime has not been released by its host.");
    }

    /// <summary>
    /// Owner-checked even when already disposed; later calls do nothing.
    /// </summary>
    public void Dispose()
    {
        CheckOwner();
        if (_disposed)
            return;
        _disposed = true;
        _initialized.Clear();
        _notified.Clear();
        RuntimeLifecycle.EndSession(this);
    }

    private void CheckOwner()
    {
        if (_ownerThread != Environment.CurrentManagedThreadId)
            throw new InvalidOperationException("Runtime initialization must run on its owning engine thread.");
    }
}

public static class RuntimePackageState
{
    private static readonly Dictionary<string, bool> States = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns a copy, so later SetEnabled calls do not change the snapshot.
    /// </summary>
    internal static Dictionary<string, bool> Capture()
        => new(States, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Replaces the whole table, so flags set since the snapshot was captured are lost.
    /// </summary>
    internal static void Restore(IReadOnlyDictionary<string, bool> snapshot)
    {
        States.Clear();
        foreach (var entry in snapshot)
            States.Add(entry.Key, entry.Value);
    }

    /// <summary>
    /// Blank or unknown ids count as enabled and only an explicit false disables; after
    /// SetEnabled("Core", false), IsEnabled("core") is false and IsEnabled("Other") is true.
    /// </summary>
    public static bool IsEnabled(string packageId)
        => string.IsNullOrWhiteSpace(packageId)
           || !States.TryGetValue(packageId, out var enabled)
           || enabled;

    public static void SetEnabled(string packageId, bool enabled)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(packageId);
        States[packageId] = enabled;
    }
}
