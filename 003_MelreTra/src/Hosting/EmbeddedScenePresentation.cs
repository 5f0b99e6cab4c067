using MelreTra;
using MelreTra.Hosting;
using MelreTra.Rendering;
using MelreTra.Rendering.Rhi;
using Microsoft.Extensions.DependencyInjection;

namespace MelreTra.Hosting;

/// <summary>
/// Draws a scene frame into a presentation owned by another UI toolkit.
/// </summary>
public sealed class EmbeddedScenePresentation : IDisposable
{
    private IGraphicsPresentationDevice _device;
    private ISceneRenderer _renderer;
    private bool _ownsDevice;
    /// <summary>
    /// Gets frame-time metrics for the most recently attached device's scene renderer.
    /// </summary>
    public SceneRenderStatistics LastRenderStatistics =>
        _renderer?.LastRenderStatistics ?? default;
    /// <summary>
    /// Gets whether a validated startup runtime permits user scene execution.
    /// </summary>
    public bool CanStartScenes =>
        HostStartupSession.Current?.CanContinue ?? true;

    /// <summary>
    /// Runs startup-owned preparation without crossing the first visible frame.
    /// An optional rollback is executed if the prepared value cannot become running.
    /// </summary>
    /// <typeparam name="T">Prepared resource type.</typeparam>
    /// <param name="prepare">Preparation work that should start immediately.</param>
    /// <param name="cancellationToken">Token that aborts active preparation.</param>
    /// <param name="releaseAfterFailure">
    /// Optional rollback for a prepared resource that cannot become running startup state.
    /// </param>
    public async BValueTask<T> PrepareAsync<T>(
        Func<BCancellationToken, BValueTask<T>> prepare,
        BCancellationToken cancellationToken = default,
        Func<T, BValueTask> releaseAfterFailure = null)
    {
        ArgumentNullException.ThrowIfNull(prepare);
        // Unlike the window presentation, there is no wait for a first startup frame or for
        // readiness here.
        var prepared = await prepare(cancellationToken);
        try
        {
            HostStartupSession.Current?.CompletePreparation();
            return prepared;
        }
        catch
        {
            if (releaseAfterFailure is not null)
                await releaseAfterFailure(prepared);
            throw;
        }
    }

    /// <summary>
    /// Starts owning scene rendering for a host-provided presentation device.
    /// </summary>
    /// <param name="device">Device that receives submitted scene commands.</param>
    /// <param name="ownsDevice">true to dispose the device when detached or disposed.</param>
    public void Attach(IGraphicsPresentationDevice device, bool ownsDevice = true)
    {
        ArgumentNullException.ThrowIfNull(device);
        // Only one device at a time; Detach must run before another Attach.
        if (_device is not null)
            throw new InvalidOperationException("A presentation device is already attached.");
        _device = device;
        _ownsDevice = ownsDevice;
    }

    /// <summary>
    /// Prepares and renders one scene frame.
    /// </summary>
    /// <param name="services">Service provider used to create the scene renderer.</param>
    /// <param name="frame">Frame to draw, or null to reserve the given dimensions.</param>
    /// <param name="width">Complete device width in pixels, including safe-area padding.</param>
    /// <param name="height">Complete device height in pixels, including safe-area padding.</param>
    public bool Render(
        IServiceProvider services,
        HostSceneFrame? frame,
        int width,
        int height)
    {
        if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        if (height <= 0) throw new ArgumentOutOfRangeException(nameof(height));
        var device = _device
            ?? throw new InvalidOperationException("Attach a presentation device before rendering.");
        // Returning false leaves the device untouched, so the host's own surface content remains
        // for this frame.
        if (frame is not { } scenes || !CanStartScenes) return false;
        ArgumentNullException.ThrowIfNull(services);

        // The renderer is created lazily on the first allowed frame and never owns the device;
        // device disposal follows only the ownsDevice flag.
        _renderer ??= services
            .GetRequiredService<ISceneRendererFactory>()
            .Create(device, ownsDevice: false);
        device.BeginFrame(width, height);
        _renderer.RenderScene(
            scenes.Scenes,
            scenes.ActiveScene,
            new GraphicsRect(0, 0, width, height),
            scenes.DrawUi);
        device.Present();
        // The first frame that is rendered and presented closes a continuing startup session.
        if (HostStartupSession.Current is { CanContinue: true } session)
            session.Close();
        return true;
    }

    /// <summary>
    /// Releases the renderer and, when owned by this instance, the detached device.
    /// </summary>
    public void Detach()
    {
        // The nested finally blocks reset all fields even if a Dispose throws, so Attach can run
        // again afterwards.
        try { _renderer?.Dispose(); }
        finally
        {
            _renderer = null;
            try { if (_ownsDevice) _device?.Dispose(); }
            finally
            {
                _device = null;
                _ownsDevice = false;
            }
        }
    }

    /// <summary>
    /// Releases the renderer and device used by this presentation.
    /// </summary>
    public void Dispose() => Detach();
}
