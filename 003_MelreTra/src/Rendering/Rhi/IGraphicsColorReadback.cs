using MelreTra;

namespace MelreTra.Rendering.Rhi;

/// <summary>Source of color readbacks.</summary>
public interface IGraphicsColorReadback
{
    /// <summary>
    /// Check these capabilities before calling RequestColorReadback.
    /// </summary>
    GraphicsColorReadbackCapabilities ColorReadbackCapabilities { get; }

    /// <summary>Requests a color readback of <paramref name="region"/>.</summary>
    GraphicsColorReadbackRequest RequestColorReadback(
        GraphicsRect region,
        int surfaceWidth,
        int surfaceHeight);
}
