/*
 * Routes image size probing and decoding through a replaceable codec held in a static property;
 * while no codec is set, both methods return false with zero dimensions.
 */
namespace MelreTra.Platform;

public static class EncodedImages
{
    public static IEncodedImageCodec Current { get; set; }

    public static bool TryGetInfo(byte[] bytes, out int width, out int height)
    {
        if (Current is { } codec) return codec.TryGetInfo(bytes, out width, out height);
        width = height = 0;
        return false;
    }

    public static bool TryDecode(ReadOnlySpan<byte> bytes,
        out int width, out int height, out byte[] rgba)
    {
        if (Current is { } codec)
            return codec.TryDecode(bytes, out width, out height, out rgba);
        width = height = 0;
        // Returning an empty array keeps rgba non-null on failure.
        rgba = Array.Empty<byte>();
        return false;
    }
}
