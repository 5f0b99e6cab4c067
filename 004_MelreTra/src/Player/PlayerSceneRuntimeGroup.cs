/*
 * Keeps one SceneRuntime per scene loaded by a bound scene manager, following its load, unload and
 * active-change events, and starts, ticks and stops those runtimes as a group. Bind must come
 * before Start, and Clear refuses while running, so Stop must precede any rebinding or Restore.
 * Capture and Restore move the manager, factory, runtime list and presentation scene into a
 * Snapshot and back; Restore subscribes only when asked and leaves the group not running.
 * PresentationScene follows the most recently loaded scene, or the newly active scene when that is
 * non-null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelreTra.DependencyInjection;
using MelreTra.Hosting;
using MelreTra.SceneManagement;

namespace MelreTra.Player;

public sealed class PlayerSceneRuntimeGroup
{
    private readonly List<SceneRuntime> _runtimes = new();
    private ISceneRuntimeFactory? _factory;
    private bool _subscribed;

    public IRuntimeSceneManager? Manager { get; private set; }
    public IReadOnlyList<Scene> LoadedScenes => Manager?.LoadedScenes ?? Array.Empty<Scene>();
    public Scene? ActiveScene => Manager?.ActiveScene;
    public Scene? PresentationScene { get; private set; }
    public bool IsRunning { get; private set; }

    public void Bind(IRuntimeSceneManager manager, ISceneRuntimeFactory factory)
    {
        ArgumentNullException.ThrowIfNull(manager);
        ArgumentNullException.ThrowIfNull(factory);
        // Clear throws while running and unsubscribes from any previous manager, so its events
        // stop reaching this group before the new one is attached.
        Clear();
        Manager = manager;
        _factory = factory;
        Attach();
    }

    public void TrackLoadedScenes()
    {
        if (Manager is null)
            return;
        // Already loaded scenes go through the same handler as load events; scenes that already
        // have a runtime are skipped, so repeated calls add no duplicates, though
        // PresentationScene ends on the last scene listed.
        foreach (Scene scene in Manager.LoadedScenes.ToArray())
            OnSceneLoaded(scene, LoadSceneMode.Single);
    }

    public void Start()
    {
        if (IsRunning)
            return;
        if (Manager is null)
            throw new InvalidOperationException("Bind a scene manager before starting the Player scenes.");

        // IsRunning is set first so scenes loaded while runtimes are starting get started by
        // OnSceneLoaded, and the loop stops early if something calls Stop mid-startup.
        IsRunning = true;
        try
        {
            // Iterates a copy because the runtime list can grow while runtimes start.
            foreach (SceneRuntime runtime in _runtimes.ToArray())
            {
                if (!IsRunning)
                    break;
                // Runtimes whose scene is not created are left unstarted by this call.
                if (runtime.Scene.isCreated)
                    runtime.Start();
            }
        }
        catch
        {
            // On any startup failure every runtime is stopped, with stop errors only logged, and
            // the original exception is rethrown.
            Stop(exception => Debug.LogError(
                $"Failed to stop Player scenes after startup failed: {exception}"));
            throw;
        }
    }

    /// <summary>
    /// Returns false without ticking when not running; otherwise returns whatever TickScenes
    /// reports.
    /// </summary>
    public bool Tick(TimeSpan elapsed)
        => IsRunning && HostRuntimeFrame.TickScenes(_runtimes, elapsed);

    public void Stop(Action<Exception>? reportFailure = null)
    {
        IsRunning = false;
        SceneRuntime[] runtimes = _runtimes.ToArray();
        // Stops in reverse order of tracking, including runtimes that never started. Without
        // reportFailure the filter does not match, so the first stop exception escapes and the
        // remaining runtimes are not stopped.
        for (int index = runtimes.Length - 1; index >= 0; index--)
            try
            {
                runtimes[index].Stop();
            }
            catch (Exception exception) when (reportFailure is not null)
            {
                reportFailure(exception);
            }
    }

    public void Detach()
    {
        if (!_subscribed || Manager is null)
            return;
        Manager.SceneLoaded -= OnSceneLoaded;
        Manager.SceneUnloaded -= OnSceneUnloaded;
        Manager.ActiveSceneChanged -= OnActiveSceneChanged;
        _subscribed = false;
    }

    public void Clear()
    {
        if (IsRunning)
            throw new InvalidOperationException("Stop the Player scenes before replacing them.");
        Detach();
        _runtimes.Clear();
        Manager = null;
        _factory = null;
        PresentationScene = null;
    }

    /// <summary>
    /// Throws when unbound; the runtime array is a copy, so later changes to the group do not alter
    /// the snapshot.
    /// </summary>
    public Snapshot Capture()
        => new(
            Manager ?? throw new InvalidOperationException("The Player scene manager is unavailable."),
            _factory,
            _runtimes.ToArray(),
            PresentationScene,
            IsRunning);

    public void Restore(Snapshot snapshot, bool subscribe)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Restore keeps the snapshot's runtimes as they are and does not restart them, whatever
        // WasRunning says.
        Clear();
        Manager = snapshot.Manager;
        _factory = snapshot.Factory;
        _runtimes.AddRange(snapshot.Runtimes);
        PresentationScene = snapshot.PresentationScene;
        if (subscribe)
            Attach();
    }

    private void Attach()
    {
        if (_subscribed || Manager is null)
            return;
        Manager.SceneLoaded += OnSceneLoaded;
        Manager.SceneUnloaded += OnSceneUnloaded;
        Manager.ActiveSceneChanged += OnActiveSceneChanged;
        _subscribed = true;
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // The presentation scene moves to the loaded scene even when that scene already has a
        // runtime.
        PresentationScene = scene;
        foreach (SceneRuntime existing in _runtimes)
            if (ReferenceEquals(existing.Scene, scene))
                return;

        SceneRuntime runtime = _factory!.Create(scene);
        _runtimes.Add(runtime);
        // A scene loaded while the group runs is started immediately instead of waiting for the
        // next Start.
        if (IsRunning)
            runtime.Start();
    }

    private void OnSceneUnloaded(Scene scene)
    {
        // Removes only the last runtime matching the scene, without calling Stop on it.
        for (int index = _runtimes.Count - 1; index >= 0; index--)
            if (ReferenceEquals(_runtimes[index].Scene, scene))
            {
                _runtimes.RemoveAt(index);
                return;
            }
    }

    private void OnActiveSceneChanged(Scene previous, Scene? active)
    {
        if (active is not null)
            PresentationScene = active;
    }

    /// <summary>
    /// Holds a group's state for Restore; only WasRunning is visible outside the assembly.
    /// </summary>
    public sealed class Snapshot
    {
        internal Snapshot(
            IRuntimeSceneManager manager,
            ISceneRuntimeFactory? factory,
            SceneRuntime[] runtimes,
            Scene? presentationScene,
            bool wasRunning)
        {
            Manager = manager;
            Factory = factory;
            Runtimes = runtimes;
            PresentationScene = presentationScene;
            WasRunning = wasRunning;
        }

        internal IRuntimeSceneManager Manager { get; }
        internal ISceneRuntimeFactory? Factory { get; }
        internal SceneRuntime[] Runtimes { get; }
        internal Scene? PresentationScene { get; }
        public bool WasRunning { get; }
    }
}
