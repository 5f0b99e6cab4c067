using System;
using System.Collections.Generic;
using System.Net;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace MelreTra.Platform;

/// <summary>Text measurements for the selected native font, in target scene coordinates.</summary>
public readonly record struct PlatformFontMetrics(float Ascent, float Descent, float Leading);

/// <summary>Runtime HTTP request metadata independent of System.Net types.</summary>
public sealed record PlatformHttpRequest(
    Uri Uri,
    string Method,
    IReadOnlyDictionary<string, string> Headers,
    byte[]? UploadData,
    string? UploadContentType)
{
    /// <summary>Whether web content must bypass browser and service worker caches.</summary>
    public required bool BypassCache { get; init; }
}

/// <summary>Runtime HTTP response metadata independent of System.Net types.</summary>
public sealed record PlatformHttpResponse(
    HttpStatusCode StatusCode,
    string ReasonPhrase,
    IReadOnlyDictionary<string, string[]> Headers);

/// <summary>UDP datagram value independent of System.Net.Sockets.</summary>
public readonly record struct PlatformNetworkDatagram(byte[] Data, IPEndPoint RemoteEndPoint);

/// <summary>WebSocket receive result independent of System.Net.WebSockets.</summary>
public readonly record struct PlatformWebSocketFrame(
    int Count,
    WebSocketMessageType MessageType,
    bool EndOfMessage,
    WebSocketCloseStatus? CloseStatus = null,
    string? CloseStatusDescription = null);

/// <summary>A video decoder bound to either a seekable file or one progressive stream/URL.</summary>
public interface IPlatformVideoFrameReader : IDisposable
{
    /// <summary>Decoded frame width in pixels.</summary>
    int Width { get; }

    /// <summary>Decoded frame height in pixels.</summary>
    int Height { get; }

    /// <summary>Native frame cadence, zero when unknown.</summary>
    double FrameRate { get; }

    /// <summary>Native duration in seconds, zero when unknown.</summary>
    double Duration { get; }

    /// <summary>Current media position in seconds.</summary>
    double Timestamp { get; }

    /// <summary>Backend or implementation diagnostic label.</summary>
    string Backend { get; }

    /// <summary>Whether a native audio track was detected.</summary>
    bool HasAudio { get; }

    /// <summary>Reads the decoded frame nearest to seconds as straight RGBA pixels.</summary>
    void ReadFrame(double seconds, Span<byte> rgba);

    /// <summary>Whether arbitrary positioning is supported. Progressive reads false.</summary>
    bool CanSeek => true;

    /// <summary>Total frames delivered by the active decode path, or -1 when unavailable.</summary>
    long DecodedFrames => -1;

    /// <summary>Frames served through hardware decode, or zero when unavailable/unknown.</summary>
    long HardwareDecodedFrames => 0;

    /// <summary>Frames retained in a random-access index, or zero for progressive reads.</summary>
    int IndexedFrameCount => 0;

    /// <summary>True when the reader expects explicit native polling before an async frame emerges.</summary>
    bool RequiresPolling => false;

    /// <summary>True when an asynchronous submitted frame is waiting for native polling.</summary>
    bool HasPendingFrame => false;

    /// <summary>Creates an independent reader over the same media source.</summary>
    IPlatformVideoFrameReader Clone() =>
        throw new NotSupportedException("This native reader does not support synchronous cloning.");

    /// <summary>Creates an independently positioned audio reader over the same media when supported.</summary>
    IPlatformAudioSampleReader? OpenAudio() => null;
}

/// <summary>Native decoder choice before any platform implementation is selected.</summary>
public enum PlatformVideoDecodeMode
{
    /// <summary>Let the native backend use its most capable primary path.</summary>
    Automatic,

    /// <summary>Request the hardware/system decode path; backends may fall back internally.</summary>
    Hardware,

    /// <summary>Request native software decoding.</summary>
    Software
}

/// <summary>Platform-neutral decode options.</summary>
public sealed record PlatformVideoOpenOptions(
    PlatformVideoDecodeMode Mode = PlatformVideoDecodeMode.Automatic,
    Action<int, int>? PrepareDimensions = null);

/// <summary>Capabilities advertised by a native media decoder.</summary>
public readonly record struct PlatformVideoDecoderCapabilities(
    bool Available,
    bool HttpSources,
    bool HardwareDecoding);

/// <summary>Optional native media decoder boundary that releases MelreTra.Video's MPEG-owned path.</summary>
public interface IPlatformVideoDecoder
{
    /// <summary>Reports whether the native implementation was loaded and which source types it accepts.</summary>
    PlatformVideoDecoderCapabilities Capabilities { get; }

    /// <summary>Number of open native media sessions, or zero when unavailable or unknown.</summary>
    int ActiveSessions => 0;

    /// <summary>Opens either a seekable path or a progressive stream retained as an immutable memory buffer.</summary>
    IPlatformVideoFrameReader OpenVideo(
        string source,
        ReadOnlyMemory<byte> bytes,
        PlatformVideoOpenOptions options);

    /// <summary>Opens the native audio track over either a path or progressive bytes, or returns null.</summary>
    IPlatformAudioSampleReader? OpenAudio(string source, ReadOnlyMemory<byte> bytes);
}

/// <summary>Process-wide native decoder seam installed by a platform host if built and available.</summary>
public static class PlatformVideoDecoding
{
    /// <summary>Optional video-frame factory: source, bytes, prefer hardware.</summary>
    public static Func<string, ReadOnlyMemory<byte>, bool, IPlatformVideoFrameReader>? OpenVideo { get; set; }

    /// <summary>Optional audio-sample factory: source and bytes.</summary>
    public static Func<string, ReadOnlyMemory<byte>, IPlatformAudioSampleReader?>? OpenAudio { get; set; }

    /// <summary>Optional preparatory cancellable video-frame factory: source, bytes, and preferred native decoder.</summary>
    public static Func<string, ReadOnlyMemory<byte>, bool, CancellationToken, Task<IPlatformVideoFrameReader>>? OpenVideoAsync { get; set; }
}
