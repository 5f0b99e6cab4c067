/*
 * Immutable value bundling optional debug labels; every field defaults to empty or null.
 */
namespace MelreTra.Rendering.Rhi;

public readonly record struct GraphicsDebugMarker(
    string Group = "", string BatchName = "",
    Guid? Material = null, string Shader = "", string Atlas = "",
    string SourceName = "", int? SourceInstanceId = null);
