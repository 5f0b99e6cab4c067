namespace MelreTra.Rendering.Rhi;

public readonly record struct GraphicsUniformBinding(string Name, int OffsetBytes, int ComponentCount);
/// <summary>
/// Entry point defaults to "main" when a source does not name one.
/// </summary>
public readonly record struct GraphicsShaderSource(GraphicsShaderStage Stage,
    GraphicsShaderLanguage Language,
    string Code,
    string EntryPoint = "main");
