/*
 * Host WebSocket built on the System.Net.WebSockets state, message and close-status types.
 * Connect, Send, Receive and Close return cooperative network operations, while Abort is a direct
 * call.
 */
using System.Net.WebSockets;

namespace MelreTra.Platform;

/// <summary>Host WebSocket transport whose operations complete cooperatively.</summary>
public interface IPlatformWebSocketTransport : IDisposable
{
    WebSocketState State { get; }
    string SubProtocol { get; }
    WebSocketCloseStatus? CloseStatus { get; }
    string CloseStatusDescription { get; }

    IPlatformNetworkOperation Connect(Uri uri);
    IPlatformNetworkOperation Send(ArraySegment<byte> buffer, WebSocketMessageType type, bool endOfMessage);
    IPlatformNetworkOperation<PlatformWebSocketFrame> Receive(ArraySegment<byte> buffer);
    IPlatformNetworkOperation Close(WebSocketCloseStatus status, string description);
    void Abort();
}
