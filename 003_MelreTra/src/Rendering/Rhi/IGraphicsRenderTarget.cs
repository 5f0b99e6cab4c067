/*
 * Graphics resource that pairs a sized color texture with an optional depth texture.
 */
namespace MelreTra.Rendering.Rhi;

public interface IGraphicsRenderTarget : IGraphicsResource
{
    int Width { get; }
    int Height { get; }

    IGraphicsTexture2D ColorTexture { get; }

    IGraphicsTexture2D? DepthTexture { get; }
}
