namespace MelreTra.Platform;

/// <summary>
/// Reads and decodes image bytes with host-native APIs.
/// </summary>
public interface IEncodedImageCodec
{
    bool TryGetInfo(byte[] bytes, out int width, out int height);
    /// <summary>
    /// Follows the Try pattern: the out values are meaningful only when it returns true.
    /// </summary>
    bool TryDecode(ReadOnlySpan<byte> bytes, out int width, out int height, out byte[] rgba);
}

/// <summary>
/// Creates host-native audio decode operations.
/// </summary>
public interface IPlatformAudioDecoderFactory
{
    /// <summary>Null means unsupported on this host.</summary>
    IPlatformAudioDecodeOperation? TryCreate(ReadOnlyMemory<byte> encoded, PlatformAudioDecodeOptions options);
}
public enum PlatformAudioDecodeStatus { Pending, Ready, Failed }

/// <summary>Cooperative native decode operation.</summary>
public interface IPlatformAudioDecodeOperation : IDisposable
{
    /// <summary>
    /// Cooperative: read this until it leaves Pending before relying on Copy.
    /// </summary>
    PlatformAudioDecodeStatus Status { get; }
    /// <summary>
    /// Copies frames starting at firstFrame into destination and returns the
    /// number copied.
    /// </summary>
    int Copy(int firstFrame, Span<float> destination);
}
