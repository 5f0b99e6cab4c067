/*
 * Builds a host render context from a window, build target and preferred backend.
 */
using MelreTra.Build;
using MelreTra.Rendering.Rhi;

namespace MelreTra.Hosting;

public interface IHostRenderContextFactory
{
    IHostRenderContext Create(
        IHostWindow window,
        BuildTargetDescriptor buildTarget,
        GraphicsBackend preferredBackend);
}
