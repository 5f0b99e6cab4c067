using System;

namespace MelreTra.Platform;

/// <summary>
/// Receives the response and body bytes of a host HTTP request.
/// </summary>
public interface IPlatformHttpDownloadHandler
{
    void ReceiveResponse(PlatformHttpResponse response);
    void ReceiveData(ReadOnlyMemory<byte> data);
}

/// <summary>Cooperative asynchronous HTTP operation.</summary>
public interface IPlatformHttpOperation : IPlatformNetworkOperation
{
    PlatformHttpResponse Response { get; }
    long DownloadedBytes { get; }
    /// <summary>
    /// Null when the response gives no length; DownloadedBytes still counts the bytes received.
    /// </summary>
    long? ContentLength { get; }
}

public interface IPlatformHttpTransport
{
    /// <summary>
    /// The operation tracks progress, while the body bytes go to the handler.
    /// </summary>
    IPlatformHttpOperation Send(PlatformHttpRequest request, IPlatformHttpDownloadHandler handler);
}
public enum PlatformHashOperationStatus { Running, Succeeded, Failed }
