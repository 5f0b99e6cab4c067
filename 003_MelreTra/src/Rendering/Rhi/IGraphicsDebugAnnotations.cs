namespace MelreTra.Rendering.Rhi;

/// <summary>
/// Optional graphics-API debug markers for external capture and profiling tools.
/// </summary>
public interface IGraphicsDebugAnnotations
{
    /// <summary>True when debug markers are recorded; otherwise false.</summary>
    bool DebugMarkersEnabled { get; }

    /// <summary>Opens a debug marker.</summary>
    void PushDebugMarker(GraphicsDebugMarker marker);

    /// <summary>Closes the nearest currently open marker.</summary>
    void PopDebugMarker();
}
