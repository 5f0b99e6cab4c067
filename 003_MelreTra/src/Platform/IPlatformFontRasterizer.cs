namespace MelreTra.Platform;

/// <summary>Host font rasterizer.</summary>
public interface IPlatformFontRasterizer
{
    /// <summary>Opens a native font face from the given font data.</summary>
    IPlatformFontFace OpenFace(ReadOnlySpan<byte> fontData);
}

/// <summary>Host-native font face.</summary>
public interface IPlatformFontFace : IDisposable
{
    /// <summary>Metrics for one point size.</summary>
    PlatformFontMetrics GetMetrics(float size);

    /// <summary>Returns zero when the UTF-32 scalar has no native glyph.</summary>
    uint GetGlyph(uint codepoint);

    /// <summary>
    /// Draws a glyph run into <paramref name="pixels"/>.
    /// </summary>
    void DrawRun(float size, ReadOnlySpan<uint> glyphs, ReadOnlySpan<float> positions,
        float x, float baseline, uint rgba, Span<byte> pixels, int width, int height);
}
