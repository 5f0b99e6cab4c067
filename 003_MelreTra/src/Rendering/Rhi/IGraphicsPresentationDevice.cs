/*
 * Graphics device that also begins sized frames, presents them and toggles vsync.
 */
using MelreTra;
using MelreTra.Hosting;

namespace MelreTra.Rendering.Rhi;

public interface IGraphicsPresentationDevice : IGraphicsDevice, IDisposable
{
    void BeginFrame(int width, int height);
    void Present();
    void SetVSync(bool enabled);
}
