using MelreTra.Rendering.Rhi;

namespace MelreTra.Rendering;

/// <summary>Turns text into raw images that can be uploaded as textures.</summary>
public interface ITextRasterizer
{
    /// <summary>Rasterizes text into an image of the given size.</summary>
    bool TryResolveText(string text, int width, int height, float fontSize, out RasterizedImage texture);

    /// <summary>Gets a rasterizer for the given font family, or null when none is available.</summary>
    public ITextRasterizer? ForFontFamily(string family) => null;

    /// <summary>Gets the horizontal padding added around text at the given font size.</summary>
    public float GetHorizontalPadding(float fontSize) => 0f;

    /// <summary>Measures text at the given font size.</summary>
    public bool TryMeasureText(string text, float fontSize, out float width, out float height)
    {
        // The default measurement reports failure with a zero size.
        width = height = 0f;
        return false;
    }

    /// <summary>Rasterizes text into an image of the given size, optionally wrapping words.</summary>
    public bool TryResolveText(string text, int width, int height, float fontSize, bool wordWrap, out RasterizedImage texture) =>
        TryResolveText(text, width, height, fontSize, out texture);
}

/// <summary>Backend-independent raw image to be uploaded as a texture.</summary>
public readonly record struct RasterizedImage(
    int Width,
    int Height,
    GraphicsTextureFormat Format,
    ReadOnlyMemory<byte> Pixels)
{
    /// <summary>Validates the raw pixel buffer.</summary>
    public void Validate()
    {
        // Width and height must be positive, and only the two 8-bit formats below are accepted.
        if (Width <= 0) throw new ArgumentOutOfRangeException(nameof(Width));
        if (Height <= 0) throw new ArgumentOutOfRangeException(nameof(Height));
        int bytesPerPixel = Format switch
        {
            GraphicsTextureFormat.R8Unorm => 1,
            GraphicsTextureFormat.Rgba8Unorm => 4,
            _ => throw new NotSupportedException($"Raster images cannot use {Format}."),
        };
        // Rows are tightly packed with no padding: 256×64 Rgba8Unorm needs 65,536 bytes. The
        // checked product throws OverflowException when it exceeds int.
        int expected = checked(Width * Height * bytesPerPixel);
        // The length must match exactly, so a longer buffer is rejected too.
        if (Pixels.Length != expected)
            throw new ArgumentException($"Raster image requires {expected} bytes, got {Pixels.Length}.", nameof(Pixels));
    }
}
