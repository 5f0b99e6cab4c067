/*
 * Declares the data a host window is opened with: title, size, vsync and an ordered backend list
 * that defaults to Auto. It also declares the presentation options that pair a window with a build
 * target, and the render context contract.
 */
using System.Buffers;
using System.Runtime.CompilerServices;
using MelreTra.Build;
using MelreTra.Rendering.Rhi;

namespace MelreTra.Hosting;

public sealed record HostWindowOptions(string Title, int Width, int Height, bool VSync)
{
    public IReadOnlyList<GraphicsBackend> GraphicsBackends { get; init; } =
        [GraphicsBackend.Auto];
}
public readonly record struct HostWindowSize(int Width, int Height);

public sealed record HostPresentationOptions(
    HostWindowOptions Window,
    BuildTargetDescriptor Target,
    GraphicsBackend PreferredBackend);

public interface IHostRenderContext : IDisposable
{
    GraphicsBackend Backend { get; }
    void MakeCurrent();
    /// <summary>
    /// By default it returns false and never calls draw; contexts that can render custom frames
    /// override it.
    /// </summary>
    bool RenderFrame(int width, int height, Action<IGraphicsDevice, GraphicsRect> draw)
    {
        return false;
    }
    void Render(IReadOnlyList<Scene> scenes, Scene activeScene, int width, int height, bool drawUi);
}
