using MelreTra.Build;
using MelreTra.Platform;
using MelreTra.Rendering.Rhi;
using Microsoft.Extensions.DependencyInjection;

namespace MelreTra.Hosting;

/// <summary>
/// Owns a platform window and its per-frame host contexts.
/// </summary>
public sealed class WindowScenePresentation : IDisposable
{
    private readonly IHostWindow _window;
    private readonly IHostRenderContextFactory _renderFactory;
    private readonly IHostInputContextFactory _inputFactory;
    private readonly BuildTargetDescriptor _target;
    private readonly GraphicsBackend _backend;
    private Func<HostSceneFrame?> _frameSource;
    private readonly Action<IGraphicsDevice, GraphicsRect> _drawStartup;
    private IHostRenderContext _render;
    private IHostInputContext _input;
    private IHostStartupRenderer _startupRenderer;
    private HostStartupProgress _drawingProgress;
    private bool _initialized;
    private bool _quitting;
    private bool _disposed;
    private readonly BTaskCompletionSource _firstStartupFrame = new();
    /// <summary>
    /// Creates a presentation and requests a platform window.
    /// </summary>
    /// <param name="options">Window, target, and preferred-backend settings.</param>
    /// <param name="services">Service provider containing platform factories.</param>
    /// <param name="frameSource">Source of scenes to draw, or null to reserve the frame.</param>
    public WindowScenePresentation(
        HostPresentationOptions options,
        IServiceProvider services,
        Func<HostSceneFrame?> frameSource)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(services);
        // The null check sits here rather than with the other guards so every later field can
        // assume a frame source exists.
        _frameSource = frameSource ?? throw new ArgumentNullException(nameof(frameSource));
        _renderFactory = services.GetRequiredService<IHostRenderContextFactory>();
        _inputFactory = services.GetRequiredService<IHostInputContextFactory>();
        _backend = options.PreferredBackend;
        _target = options.Target;
        // Set before the window is created, so anything reading the global preferred backend
        // during window creation sees this choice.
        GraphicsBackendSettings.PreferredBackend = _backend;
        var windowOptions = options.Window with
        {
            GraphicsBackends = GraphicsBackendSelector.GetCandidates(_target, _backend)
        };
        _window = services.GetRequiredService<IHostWindowFactory>().Create(windowOptions);
        _drawStartup = DrawStartup;
        // These handlers stay attached until Dispose, which detaches each of them again in the
        // same set.
        Application.quitting += OnApplicationQuitting;
        _window.Loaded += OnLoaded;
        _window.Updating += OnUpdating;
        _window.Rendering += OnRendering;
        _window.Closing += OnClosing;
        _window.FocusChanged += ApplicationHostEvents.NotifyFocusChanged;
    }

    /// <summary>
    /// Raised after native graphics and input contexts are ready.
    /// </summary>
    public event Action Loaded;

    /// <summary>
    /// Raised after global simulation has advanced for a timer tick.
    /// </summary>
    public event Action<TimeSpan> Updating;

    /// <summary>
    /// Raised after MelreTra has accepted a native close request.
    /// </summary>
    public event Action Closing;

    /// <summary>
    /// Gets whether native host contexts were created successfully.
    /// </summary>
    public bool IsLoaded => _initialized;

    /// <summary>
    /// Gets whether startup validation has released scene execution.
    /// </summary>
    public bool CanStartScenes => HostStartupSession.Current?.CanContinue ?? true;

    /// <summary>
    /// Starts the platform event loop.
    /// </summary>
    public void Run() => _window.Run();

    /// <summary>
    /// Replaces the current scene-frame provider.
    /// </summary>
    /// <param name="frameSource">New source, or null to reserve frames.</param>
    public void SetFrameSource(Func<HostSceneFrame?> frameSource)
    {
        _frameSource = frameSource ?? throw new ArgumentNullException(nameof(frameSource));
    }

    /// <summary>
    /// Runs startup-owned preparation only after the first loading frame has been presented.
    /// An optional rollback is executed for automatic and manual startup failure signals.
    /// </summary>
    /// <typeparam name="T">Prepared resource type.</typeparam>
    /// <param name="prepare">Preparation work that should start immediately.</param>
    /// <param name="cancellationToken">Token that aborts waiting and preparation.</param>
    /// <param name="releaseAfterFailure">
    /// Optional rollback for a prepared resource that cannot become running startup state.
    /// </param>
    public async BValueTask<T> PrepareAsync<T>(
        Func<BCancellationToken, BValueTask<T>> prepare,
        BCancellationToken cancellationToken = default,
        Func<T, BValueTask> releaseAfterFailure = null)
    {
        ArgumentNullException.ThrowIfNull(prepare);
        var startup = HostStartupSession.Current;
        if (startup is { IsVisible: true } &&
            HostStartupEnvironment.LogoPng.Length > 0)
        {
            // Polls every 8 ms so cancellation is noticed even if no startup frame is ever
            // presented; awaiting the task alone would not observe the token.
            while (!_firstStartupFrame.IsCompleted)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await BTask.Delay(8, cancellationToken);
            }
            // Rethrows a cancellation when Dispose has cancelled the first-frame signal, instead
            // of running preparation against a closed window.
            await _firstStartupFrame.Task;
        }
        cancellationToken.ThrowIfCancellationRequested();
        // A failure inside prepare is not caught below, so the rollback only covers a resource
        // that was actually produced.
        var prepared = await prepare(cancellationToken);
        try
        {
            startup?.CompletePreparation();
            if (startup is not null)
                await startup.WaitUntilReadyAsync(cancellationToken);
            return prepared;
        }
        catch
        {
            // Runs when signalling completion or waiting for readiness throws, including
            // cancellation, and the original exception is rethrown afterwards.
            if (releaseAfterFailure is not null)
                await releaseAfterFailure(prepared);
            throw;
        }
    }

    /// <summary>
    /// Advances tasks, updates runtime state, and resets one-frame input.
    /// </summary>
    /// <param name="elapsed">Time represented by the external loop.</param>
    public void Advance(TimeSpan elapsed)
    {
        try
        {
            // A negative step is clamped to zero here, whereas HostRuntimeFrame.Advance rejects
            // it.
            if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
            if (!_disposed)
                HostStartupSession.Current?.Pump();
            // Scheduled tasks still tick after disposal so pending continuations can finish; only
            // input and user updates stop.
            BTaskScheduler.Main.Tick(elapsed);
            if (_disposed) return;
            _input?.ApplyCursorState();
            _input?.Poll();
            Updating?.Invoke(elapsed);
        }
        finally
        {
            // Runs even when a task or handler throws, so one-frame input never carries into the
            // next frame.
            Input.EndFrame();
        }
    }

    private void OnLoaded()
    {
        Time.Reset();
        _render = _renderFactory.Create(_window, _target, _backend);
        try
        {
            _input = _inputFactory.Create(_window);
        }
        catch
        {
            // Without this, a failed input factory would leave a render context behind that
            // IsLoaded reports as unloaded and nobody disposes.
            _render.Dispose();
            _render = null;
            throw;
        }
        _initialized = true;
        Debug.Log(
            $"Active graphics API: {SystemInfo.graphicsDeviceType} " +
            $"({SystemInfo.graphicsDeviceName})");
        Loaded?.Invoke();
    }

    private void OnUpdating(double seconds)
    {
        Advance(TimeSpan.FromSeconds(Math.Max(0, seconds)));
    }

    private void OnRendering(double _)
    {
        if (_disposed || _render is null) return;
        var size = _window.FramebufferSize;
        var frame = _frameSource();
        // Scenes are drawn only when a frame exists and startup validation allows it; otherwise
        // the startup logo path below may draw instead.
        if (frame is { } scenes && CanStartScenes)
        {
            // The startup renderer is released on the first scene frame, so the logo can never be
            // drawn again afterwards.
            DisposeStartupRenderer();
            // Keep the reported display state correct before user scene code runs.
            DisplayUtility.Current.ReportDisplay(
                Math.Max(1, size.Width),
                Math.Max(1, size.Height),
                _window.IsFullscreen
                    ? FullScreenMode.FullScreenWindow
                    : FullScreenMode.Windowed);
            _render.Render(
                scenes.Scenes,
                scenes.ActiveScene,
                size.Width,
                size.Height,
                scenes.DrawUi);
            // Only the first scene frame finds a continuing session open; closing it ends the
            // startup phase.
            if (HostStartupSession.Current is { CanContinue: true } session)
                session.Close();
            return;
        }

        var startup = HostStartupSession.Current;
        if (startup is null || !startup.IsVisible ||
            HostStartupEnvironment.LogoPng.Length == 0) return;
        var progress = startup.Progress;
        // Captured before drawing so the confirmed value is the one actually shown, even if
        // progress moves while the frame renders.
        var renderedProgress = progress.Progress;
        _drawingProgress = progress;
        bool rendered;
        try
        {
            rendered = _render.RenderFrame(
                Math.Max(1, size.Width),
                Math.Max(1, size.Height),
                _drawStartup);
        }
        finally
        {
            // Cleared in finally so DrawStartup only sees a progress object while this frame is
            // being drawn.
            _drawingProgress = null;
        }
        // A frame that was not presented neither confirms progress nor releases PrepareAsync.
        if (!rendered) return;
        progress.ConfirmProgressPresented(renderedProgress);
        _firstStartupFrame.TrySetResult();
    }

    private void DrawStartup(IGraphicsDevice device, GraphicsRect viewport)
    {
        _startupRenderer ??= HostStartupRenderers.Create(device);
        // Until a frame has been presented, each attempt restarts the presentation so the logo
        // animation starts from a visible frame.
        if (!_firstStartupFrame.IsCompleted)
            _drawingProgress.RestartPresentation();
        _startupRenderer.Render(viewport.Width, viewport.Height, _drawingProgress);
    }

    private void DisposeStartupRenderer()
    {
        var startup = _startupRenderer;
        if (startup is null) return;
        // The render context is made current first so the startup renderer releases its GPU
        // resources on the correct context.
        _render?.MakeCurrent();
        _startupRenderer = null;
        startup.Dispose();
    }

    private void OnApplicationQuitting()
    {
        if (_quitting || _disposed) return;
        // Setting the flag before Close stops OnClosing from calling Application.Quit back into
        // this handler.
        _quitting = true;
        _window.Close();
    }

    private void OnClosing()
    {
        if (!_quitting)
        {
            // A close started by the window itself also quits the application, and the flag keeps
            // OnApplicationQuitting from closing the window a second time.
            _quitting = true;
            Application.Quit();
        }
        Closing?.Invoke();
    }

    /// <summary>
    /// Unregisters application callbacks and releases native host contexts.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Wakes any PrepareAsync still waiting for the first startup frame, which then throws
        // cancellation.
        _firstStartupFrame.TrySetCanceled();
        Application.quitting -= OnApplicationQuitting;
        _window.Loaded -= OnLoaded;
        _window.Updating -= OnUpdating;
        _window.Rendering -= OnRendering;
        _window.Closing -= OnClosing;
        _window.FocusChanged -= ApplicationHostEvents.NotifyFocusChanged;
        // Every resource is released even if an earlier one throws; all failures are then reported
        // together.
        List<Exception> failures = null;
        try { DisposeStartupRenderer(); }
        catch (Exception ex) { (failures ??= []).Add(ex); }
        try { _render?.Dispose(); }
        catch (Exception ex) { (failures ??= []).Add(ex); }
        _render = null;
        try { _input?.Dispose(); }
        catch (Exception ex) { (failures ??= []).Add(ex); }
        _input = null;
        try { _window.Dispose(); }
        catch (Exception ex) { (failures ??= []).Add(ex); }
        if (failures is { Count: > 0 })
            throw new AggregateException("Presentation shutdown failed.", failures);
    }
}
