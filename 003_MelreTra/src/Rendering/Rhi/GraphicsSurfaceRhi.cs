using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;

namespace MelreTra.Rendering.Rhi;
/// <summary>
/// Optional CPU frame timing collected by a graphics device.
/// </summary>
public interface IGraphicsCpuFrameTimingSource
{
    /// <summary>
    /// Turns collection on or off, so the cost of timing is paid only while it is enabled.
    /// </summary>
    bool CollectCpuFrameTiming { get; set; }
    GraphicsCpuFrameTiming CpuFrameTiming { get; }
}

public interface IGraphicsPlatformService
{
    GraphicsBackend DefaultBackend { get; }
    /// <summary>
    /// A settable preference, kept apart from the read-only DefaultBackend.
    /// </summary>
    GraphicsBackend PreferredBackend { get; set; }
    GraphicsDeviceCapabilities ActiveCapabilities { get; }
    IReadOnlyList<GraphicsBackendDescriptor> Backends { get; }

    /// <summary>
    /// Stores the capabilities of the device in use, and ActiveCapabilities then reports them.
    /// </summary>
    void ReportActive(GraphicsDeviceCapabilities capabilities);

    GraphicsShaderPair ResolveShaderVariant(
        GraphicsDeviceCapabilities capabilities,
        string resourceStem);

    /// <summary>
    /// Maps <paramref name="normalizedViewport"/> within <paramref name="target"/>
    /// to a viewport for the given backend.
    /// </summary>
    GraphicsRect ResolveViewport(
        GraphicsRect target,
        Rect normalizedViewport,
        GraphicsBackend backend);
}
