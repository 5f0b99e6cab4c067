/*
 * Describes a running player session and its startup control: the session exposes workspace,
 * services and scenes, and accepts a graphics device, render calls, lifecycle calls (start, tick,
 * stop) and focus, pause and low-memory notifications.
 */
using MelreTra.ProjectSystem;
using MelreTra.Rendering;
using MelreTra.Rendering.Rhi;

namespace MelreTra.Player;

public interface IPlayerRuntimeSession : IDisposable
{
    RuntimeWorkspace Workspace { get; }

    IServiceProvider Services { get; }

    IReadOnlyList<Scene> LoadedScenes { get; }

    Scene ActiveScene { get; }

    bool IsStarted { get; }

    bool CanRender { get; }

    IPlayerStartupControl StartupControl { get; }

    bool IsStartupPrepared { get; }

    bool IsDisposalPending { get; }

    SceneRenderStatistics LastRenderStatistics { get; }

    /// <summary>
    /// Unless ownsDevice is passed as false, the call marks the device as owned by the session.
    /// </summary>
    void AttachGraphicsDevice(IGraphicsPresentationDevice device, bool ownsDevice = true);

    void DetachGraphicsDevice();

    /// <summary>
    /// Takes the target size in pixels; drawUi defaults to true, and the result is a bool.
    /// </summary>
    bool Render(int width, int height, bool drawUi = true);

    void Start();

    void Tick(TimeSpan elapsed);

    void SetFocused(bool focused);

    void SetPaused(bool paused);

    void RaiseLowMemory();

    void Stop();
}

public interface IPlayerStartupControl
{
    PlayerStartupState Current { get; }

    /// <summary>
    /// preferExistingContent defaults to false, so callers opt in explicitly.
    /// </summary>
    void Advance(bool preferExistingContent = false);
}
