/*
 * Runs a project's content for a host that starts, updates and renders it while the content is
 * prepared asynchronously. Start applies the project settings and launches preparation only once.
 * Each UpdateScenes call polls that task, and the first call after it completes activates the
 * content. From then on the scenes tick and the transition flow pumps. Stop and Dispose collect
 * errors rather than stopping at the first one, and disposal cancels preparation and drains the
 * content's disposal. PlayerWindowApplication wires a window's load, update and close events to
 * one session.
 */
using MelreTra.Hosting;
using MelreTra.ProjectSystem;
using MelreTra.Rendering;
using MelreTra.Rendering.Rhi;

namespace MelreTra.Player;

/// <summary>
/// A Player runtime its host drives: Start begins preparing the project's content, each update
/// takes the prepared content's initial stage and runs its scenes, and Render draws them on an
/// attached device.
/// </summary>
public sealed class PlayerRuntimeSession : IPlayerRuntimeSession
{
    /// <summary>
    /// Called once, through the presentation, with the token of _cancellation.
    /// </summary>
    private readonly Func<BCancellationToken, BValueTask<IPlayerRuntimeContent>> _prepare;
    private readonly IServiceProvider _platformServices;
    /// <summary>
    /// May be the same object as _platformServices; disposal then disposes it only once.
    /// </summary>
    private readonly IServiceProvider? _fallbackPlatformServices;
    private readonly HostRuntimeLifetime _lifetime;
    /// <summary>
    /// When true, Dispose also disposes the platform providers. The window application passes
    /// false.
    /// </summary>
    private readonly bool _ownsPlatformServices;
    private readonly PlayerRuntimeDiagnostics _diagnostics;
    private readonly IDisposable _serviceAttachment;
    private readonly PlayerSceneRuntimeGroup _scenes = new();
    private readonly EmbeddedScenePresentation _presentation = new();
    /// <summary>
    /// Cancelled in Dispose so that an unfinished preparation is asked to stop.
    /// </summary>
    private readonly BCancellationSource _cancellation = new();
    /// <summary>
    /// Set on the first Start and never reset, so starting again after Stop does not prepare again.
    /// </summary>
    private BTask<IPlayerRuntimeContent>? _preparation;
    /// <summary>
    /// Stays null until the first update after preparation completes. Once set, Activate is never
    /// retried.
    /// </summary>
    private IPlayerRuntimeContent? _content;
    private bool _disposed;

    public PlayerRuntimeSession(
        RuntimeWorkspace workspace,
        IServiceProvider services,
        Func<BCancellationToken, BValueTask<IPlayerRuntimeContent>> prepare,
        IServiceProvider platformServices,
        IServiceProvider? fallbackPlatformServices,
        HostRuntimeLifetime lifetime,
        bool ownsPlatformServices,
        PlayerRuntimeDiagnostics diagnostics)
    {
        Workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
        Services = services ?? throw new ArgumentNullException(nameof(services));
        _prepare = prepare ?? throw new ArgumentNullException(nameof(prepare));
        _platformServices = platformServices ?? throw new ArgumentNullException(nameof(platformServices));
        _fallbackPlatformServices = fallbackPlatformServices;
        _lifetime = lifetime ?? throw new ArgumentNullException(nameof(lifetime));
        _ownsPlatformServices = ownsPlatformServices;
        // A null diagnostics argument falls back to the shared default.
        _diagnostics = diagnostics ?? PlayerRuntimeDiagnostics.Default;
        // Attached for the session's whole life and detached in Dispose.
        _serviceAttachment = RuntimeServices.Attach(services);
    }

    public RuntimeWorkspace Workspace { get; }
    public IServiceProvider Services { get; }
    public IReadOnlyList<Scene> LoadedScenes => _scenes.LoadedScenes;
    /// <summary>
    /// The null-forgiving operator hides that this is null before activation, which is why
    /// CanRender checks it.
    /// </summary>
    public Scene ActiveScene => _scenes.ActiveScene!;
    public bool IsStarted { get; private set; }
    public bool CanRender => IsStarted && _scenes.IsRunning && _scenes.ActiveScene is not null;
    /// <summary>The content's stage transitions, null when it has none or is not prepared yet.</summary>
    public IPlayerStageTransitionFlow? TransitionFlow => _content?.TransitionFlow;
    /// <summary>
    /// Null before preparation completes or when the content has no transition flow.
    /// </summary>
    public IPlayerStartupControl StartupControl => TransitionFlow?.StartupControl!;
    public bool IsStartupPrepared => _content is not null;
    public bool IsDisposalPending => false;
    public SceneRenderStatistics LastRenderStatistics => _presentation.LastRenderStatistics;

    /// <summary>Applies the project's settings and begins preparing its content.</summary>
    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A repeated Start while started does nothing. After Stop, Start applies the settings and
        // resets time again.
        if (IsStarted) return;
        RuntimeConfiguration.Apply(Workspace);
        // If the project's step setting fails to parse, Start throws before IsStarted is set.
        Time.fixedDeltaTime = Fix64.Parse(Workspace.Project.FixedDeltaTime);
        Time.Reset();
        Application.isPlaying = true;
        IsStarted = true;
        if (_preparation is null)
        {
            _diagnostics.Phase("03_CONTENT_PREPARATION_STARTED", Workspace.RootPath);
            _preparation = _presentation.PrepareAsync(_prepare, _cancellation.Token).AsBTask();
        }
    }

    public void Tick(TimeSpan elapsed)
    {
        // Validates the call, then lets the host frame advance call UpdateScenes, which validates
        // again.
        CheckUpdate(elapsed);
        HostRuntimeFrame.Advance(elapsed, UpdateScenes);
    }

    /// <summary>
    /// Advances the scenes when the host has already ticked the engine; the first update after
    /// preparation starts the content's scenes, and a failed preparation throws here.
    /// </summary>
    public void UpdateScenes(TimeSpan elapsed)
    {
        CheckUpdate(elapsed);
        // Completion is polled rather than awaited. A faulted preparation throws on every update,
        // because _content stays null.
        if (_content is null && _preparation is { IsCompleted: true } preparation)
            Activate(PlayerMainThread.Complete(preparation));
        // Before activation the scenes do not tick.
        if (_content is null) return;
        _scenes.Tick(elapsed);
        TransitionFlow?.Pump();
    }

    private void Activate(IPlayerRuntimeContent content)
    {
        // Set first, so an exception later in Activate is not retried on the next update.
        _content = content;
        var stage = content.InitialStage;
        _scenes.Bind(stage.SceneManager, stage.SceneRuntimeFactory);
        _scenes.TrackLoadedScenes();
        // BeforeSceneLoad initializers run before the scenes start, and AfterSceneLoad ones run
        // after.
        _lifetime.InitializeThrough(RuntimeInitializeLoadType.BeforeSceneLoad);
        _scenes.Start();
        _lifetime.InitializeThrough(RuntimeInitializeLoadType.AfterSceneLoad);
        TransitionFlow?.Start();
        _diagnostics.Phase("04_CONTENT_STARTED", stage.ScenePath);
    }

    private void CheckUpdate(TimeSpan elapsed)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!IsStarted) throw new InvalidOperationException("Start the Player runtime session before updating it.");
        // Zero elapsed time is allowed; only negative values throw.
        if (elapsed < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(elapsed));
    }

    public void AttachGraphicsDevice(IGraphicsPresentationDevice device, bool ownsDevice = true)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _presentation.Attach(device, ownsDevice);
    }

    /// <summary>
    /// Has no disposed check, so it can be called after disposal.
    /// </summary>
    public void DetachGraphicsDevice() => _presentation.Detach();

    public bool Render(int width, int height, bool drawUi = true)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!IsStarted) throw new InvalidOperationException("Start the Player runtime session before rendering it.");
        // When nothing can be drawn, a null frame is still passed, and the presentation's result
        // is returned.
        HostSceneFrame? frame = CanRender ? new HostSceneFrame(LoadedScenes, ActiveScene, drawUi) : null;
        return _presentation.Render(Services, frame, width, height);
    }

    /// <summary>
    /// These forward to global application events whatever the session's state.
    /// </summary>
    public void SetFocused(bool focused) => ApplicationHostEvents.NotifyFocusChanged(focused);
    public void SetPaused(bool paused) => ApplicationHostEvents.NotifyPauseChanged(paused);
    public void RaiseLowMemory() => ApplicationHostEvents.NotifyLowMemory();

    public void Stop()
    {
        // Does nothing before Start or after disposal.
        if (_disposed || !IsStarted) return;
        IsStarted = false;
        Application.isPlaying = false;
        List<Exception>? errors = null;
        // Every scene's stop failure is collected and then thrown together.
        _scenes.Stop(exception => (errors ??= []).Add(exception));
        if (errors is not null) throw new AggregateException("Failed to stop Player scenes.", errors);
    }

    /// <summary>Stops the scenes, releases the content (driving its disposal to the end) and the services the session owns.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        List<Exception>? errors = null;
        // A failure in Stop is recorded and does not halt the rest of disposal.
        try { Stop(); }
        catch (Exception exception) { (errors ??= []).Add(exception); }
        // Set after Stop, because Stop returns early once the session is disposed.
        _disposed = true;
        _cancellation.Cancel();
        // Content that was prepared successfully but never activated is still disposed. An
        // unfinished or faulted preparation yields null.
        var content = _content ?? (_preparation is { IsCompletedSuccessfully: true } prepared ? prepared.Result : null);
        try
        {
            _scenes.Clear();
            // The content's disposal is driven by ticking the main scheduler.
            if (content is not null)
                PlayerRuntimeShutdownDrain.TryComplete(content.DisposeAsync().AsBTask(), BTaskScheduler.Main.Tick, "Player content",
                    exception => (errors ??= []).Add(exception));
        }
        catch (Exception exception) { (errors ??= []).Add(exception); }
        try { _presentation.Dispose(); }
        catch (Exception exception) { (errors ??= []).Add(exception); }
        // The finally still disposes the lifetime and owned providers if detaching throws. That
        // exception then propagates, and the errors collected so far are not thrown.
        try { _serviceAttachment.Dispose(); }
        finally
        {
            _lifetime.Dispose();
            if (_ownsPlatformServices)
            {
                (_platformServices as IDisposable)?.Dispose();
                // Skips the fallback when it is the same object, so it is not disposed twice.
                if (!ReferenceEquals(_platformServices, _fallbackPlatformServices)) (_fallbackPlatformServices as IDisposable)?.Dispose();
            }
        }
        // All collected failures are thrown together once every step has run.
        if (errors is { Count: > 0 }) throw new AggregateException("Failed to dispose the Player runtime session.", errors);
    }
}

/// <summary>The desktop Player's window: a presentation window running one Player runtime session.</summary>
public sealed class PlayerWindowApplication : IDisposable
{
    private readonly PlayerRuntimeSession _session;
    private readonly WindowScenePresentation _window;

    public PlayerWindowApplication(
        RuntimeWorkspace workspace,
        HostPresentationOptions presentation,
        IServiceProvider services,
        Func<BCancellationToken, BValueTask<IPlayerRuntimeContent>> prepare,
        HostRuntimeLifetime? lifetime,
        PlayerRuntimeDiagnostics diagnostics)
    {
        // The caller's provider serves as the platform services, with no fallback and not owned,
        // so the session never disposes it. A lifetime is acquired when none is given.
        _session = new PlayerRuntimeSession(workspace, services, prepare, services, null, lifetime ?? HostRuntimeLifetime.Acquire(),
            ownsPlatformServices: false, diagnostics);
        try
        {
            // The frame callback yields a frame only while the session can render.
            _window = new WindowScenePresentation(presentation, services,
                () => _session.CanRender ? new HostSceneFrame(_session.LoadedScenes, _session.ActiveScene) : null);
        }
        catch
        {
            // If the window cannot be built, the session is disposed so that its service
            // attachment and lifetime are released.
            _session.Dispose();
            throw;
        }
        // Loaded starts the session, Updating advances its scenes and Closing stops it.
        _window.Loaded += _session.Start;
        _window.Updating += _session.UpdateScenes;
        _window.Closing += _session.Stop;
    }

    /// <summary>Runs the window until it closes.</summary>
    public void Run() => _window.Run();

    public void Dispose()
    {
        // The window is disposed first, and the session is disposed even if that throws.
        try { _window.Dispose(); }
        finally { _session.Dispose(); }
    }
}
