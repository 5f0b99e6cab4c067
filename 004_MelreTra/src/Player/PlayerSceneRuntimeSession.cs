/*
 * Hosts the scene runtimes for one workspace. Construction attaches services, acquires a host
 * runtime lifetime, applies configuration and binds a PlayerSceneRuntimeGroup to the scene
 * manager, undoing the earlier steps if a later one fails. Start only marks the session started;
 * scenes start once the presentation allows it, and each Tick or UpdateScenes retries that before
 * ticking. Render builds a frame only while scenes run. Dispose stops the scenes, unregisters and
 * destroys every loaded scene, then releases the presentation, service attachment and lifetime,
 * gathering errors into one AggregateException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelreTra.DependencyInjection;
using MelreTra.Hosting;
using MelreTra.ProjectSystem;
using MelreTra.Rendering;
using MelreTra.Rendering.Rhi;
using MelreTra.SceneManagement;
using Microsoft.Extensions.DependencyInjection;

namespace MelreTra.Player;

public sealed class PlayerSceneRuntimeSession : IPlayerRuntimeSession
{
    private readonly HostRuntimeLifetime _lifetime;
    private readonly IDisposable _serviceAttachment;
    private readonly Action<TimeSpan> _update;
    private readonly PlayerSceneRuntimeGroup _scenes = new();
    private readonly EmbeddedScenePresentation _presentation = new();
    private bool _stopping;
    private bool _disposing;
    private bool _disposed;

    public PlayerSceneRuntimeSession(RuntimeWorkspace workspace, IServiceProvider services)
    {
        Workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
        Services = services ?? throw new ArgumentNullException(nameof(services));
        IRuntimeSceneManager sceneManager = services.GetRequiredService<IRuntimeSceneManager>();
        ISceneRuntimeFactory sceneRuntimeFactory = services.GetRequiredService<ISceneRuntimeFactory>();
        // The scene update delegate is created once and handed to HostRuntimeFrame.Advance on
        // every Tick.
        _update = AdvanceScenes;
        _serviceAttachment = RuntimeServices.Attach(services);
        // The nested try blocks release exactly what was acquired: the inner one clears the scene
        // binding and the lifetime, and the outer one detaches services.
        try
        {
            _lifetime = HostRuntimeLifetime.Acquire();
            try
            {
                RuntimeConfiguration.Apply(workspace);
                Application.isEditor = false;
                Application.isPlaying = false;
                // A FixedDeltaTime string that Parse rejects fails construction and triggers the
                // rollback above.
                Time.fixedDeltaTime = Fix64.Parse(workspace.Project.FixedDeltaTime);
                _scenes.Bind(sceneManager, sceneRuntimeFactory);
                // Scenes that were already loaded before binding get runtimes now, since the load
                // events for them have passed.
                _scenes.TrackLoadedScenes();
                HostStartupSession.Current?.CompletePreparation();
            }
            catch
            {
                _scenes.Clear();
                _lifetime.Dispose();
                throw;
            }
        }
        catch
        {
            _serviceAttachment.Dispose();
            throw;
        }
    }

    public RuntimeWorkspace Workspace { get; }
    public IServiceProvider Services { get; }
    public IReadOnlyList<Scene> LoadedScenes => _scenes.LoadedScenes;
    /// <summary>
    /// The null-forgiving operator hides a null value when the manager has no active scene or the
    /// group is unbound.
    /// </summary>
    public Scene ActiveScene => _scenes.ActiveScene!;
    public bool IsStarted { get; private set; }
    public bool CanRender => IsStarted && _scenes.IsRunning && ActiveScene is not null;
    public IPlayerStartupControl? StartupControl => null;
    /// <summary>
    /// Stays true until disposal, so the session reports itself prepared as soon as it is
    /// constructed.
    /// </summary>
    public bool IsStartupPrepared => !_disposed;
    public bool IsDisposalPending => false;
    public SceneRenderStatistics LastRenderStatistics => _presentation.LastRenderStatistics;

    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_stopping || _disposing)
            throw new InvalidOperationException("The Player runtime session is stopping.");
        if (IsStarted)
            return;

        Time.Reset();
        IsStarted = true;
        Application.isPlaying = true;
        // When the presentation cannot start scenes yet, this returns without starting them and
        // later updates retry.
        TryStartScenes();
    }

    public void Tick(TimeSpan elapsed)
    {
        CheckUpdate(elapsed);
        // Tick routes the scene update through HostRuntimeFrame.Advance, whereas UpdateScenes
        // calls AdvanceScenes directly.
        HostRuntimeFrame.Advance(elapsed, _update);
    }

    public void UpdateScenes(TimeSpan elapsed)
    {
        CheckUpdate(elapsed);
        AdvanceScenes(elapsed);
    }

    private void AdvanceScenes(TimeSpan elapsed)
    {
        // Returns quietly instead of throwing, unlike CheckUpdate, so callbacks arriving after
        // disposal or Stop do nothing.
        if (_disposed || !IsStarted)
            return;
        TryStartScenes();
        _scenes.Tick(elapsed);
    }

    private void CheckUpdate(TimeSpan elapsed)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!IsStarted)
            throw new InvalidOperationException("Start the Player runtime session before updating it.");
        if (elapsed < TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(elapsed));
    }

    private void TryStartScenes()
    {
        if (_scenes.IsRunning || !_presentation.CanStartScenes)
            return;
        try
        {
            // BeforeSceneLoad initialization runs before scenes start, and AfterSceneLoad runs
            // only if the session was not disposed while scenes were starting.
            _lifetime.InitializeThrough(RuntimeInitializeLoadType.BeforeSceneLoad);
            _scenes.Start();
            if (!_disposed)
                _lifetime.InitializeThrough(RuntimeInitializeLoadType.AfterSceneLoad);
        }
        catch
        {
            // A startup failure stops scenes that already started and reverts the session to
            // not-started, so the next Start call attempts the whole startup again.
            IsStarted = false;
            Application.isPlaying = false;
            if (_scenes.IsRunning)
                _scenes.Stop(exception => Debug.LogError(
                    $"Failed to stop Player scenes after startup failed: {exception}"));
            throw;
        }
    }

    public void AttachGraphicsDevice(IGraphicsPresentationDevice device, bool ownsDevice = true)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _presentation.Attach(device, ownsDevice);
    }

    public void DetachGraphicsDevice() => _presentation.Detach();

    public bool Render(int width, int height, bool drawUi = true)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!IsStarted)
            throw new InvalidOperationException("Start the Player runtime session before rendering it.");
        // When scenes cannot render, the presentation still receives the call with a null frame.
        HostSceneFrame? frame = CanRender
            ? new HostSceneFrame(LoadedScenes, ActiveScene, drawUi)
            : null;
        return _presentation.Render(Services, frame, width, height);
    }

    public void SetFocused(bool focused) => ApplicationHostEvents.NotifyFocusChanged(focused);
    public void SetPaused(bool paused) => ApplicationHostEvents.NotifyPauseChanged(paused);
    public void RaiseLowMemory() => ApplicationHostEvents.NotifyLowMemory();

    public void Stop()
    {
        // Does nothing before Start or after disposal, so a second Stop is harmless.
        if (_disposed || !IsStarted)
            return;
        IsStarted = false;
        Application.isPlaying = false;
        List<Exception>? errors = null;
        // The stopping flag makes any Start made while scenes are stopping throw.
        _stopping = true;
        try
        {
            // Every runtime stop failure is collected instead of thrown, so all runtimes get
            // stopped before the errors surface together.
            _scenes.Stop(exception => (errors ??= new List<Exception>()).Add(exception));
        }
        finally
        {
            _stopping = false;
        }

        if (errors is not null)
            throw new AggregateException("Failed to stop Player scenes.", errors);
    }

    public void Dispose()
    {
        if (_disposed || _disposing)
            return;
        _disposing = true;
        List<Exception>? errors = null;
        try
        {
            Stop();
        }
        catch (Exception exception)
        {
            (errors ??= new List<Exception>()).Add(exception);
        }

        // The session is marked disposed only after Stop, because Stop returns early once it is
        // disposed.
        _disposed = true;
        // The manager and scene list are captured before Clear nulls the manager, since
        // LoadedScenes would then be empty.
        IRuntimeSceneManager sceneManager = _scenes.Manager!;
        Scene[] scenes = LoadedScenes.ToArray();
        _scenes.Clear();
        foreach (Scene scene in scenes)
            try
            {
                sceneManager.UnregisterScene(scene, destroy: true);
            }
            catch (Exception exception)
            {
                (errors ??= new List<Exception>()).Add(exception);
            }
        try
        {
            _presentation.Dispose();
        }
        catch (Exception exception)
        {
            (errors ??= new List<Exception>()).Add(exception);
        }
        // The lifetime is released even when detaching services throws, but that exception then
        // propagates in place of the aggregate of earlier errors.
        try
        {
            _serviceAttachment.Dispose();
        }
        finally
        {
            _lifetime.Dispose();
        }

        if (errors?.Count > 0)
            throw new AggregateException("Failed to dispose the Player runtime session.", errors);
    }
}
