namespace MelreTra.Rendering.Rhi;

/// <summary>
/// Optional native-frame timing implemented by graphics devices.
/// </summary>
public interface IGraphicsFrameTimingSource
{
    /// <summary>
    /// Check this first; each BeginGpuFrameTiming call is paired with an EndGpuFrameTiming call.
    /// </summary>
    bool SupportsGpuFrameTiming { get; }
    void BeginGpuFrameTiming();
    void EndGpuFrameTiming();
}
