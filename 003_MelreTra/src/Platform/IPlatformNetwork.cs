/*
 * Declares host network transports whose asynchronous work is returned as cooperative operations.
 * Each operation reports a Running, Succeeded or Failed status and an exception, and offers Poll
 * and Abort; the typed variant adds a Result. One factory creates the TCP and UDP transports. A
 * separate stream factory listens or connects through Task-based calls that yield connections
 * carrying a Stream. The TCP transport also has TrySend and TryReceive, which return a bool and
 * give the byte count through an out parameter instead of returning an operation.
 */
using System.IO;
using System.Net;

namespace MelreTra.Platform;

/// <summary>Cooperative asynchronous transport operation.</summary>
public interface IPlatformNetworkOperation : IDisposable
{
    PlatformNetworkOperationStatus Status { get; }
    Exception? Exception { get; }
    void Poll();
    void Abort();
}

/// <summary>
/// T is covariant, so an operation with a derived result type can be used where one with a base
/// result type is expected.
/// </summary>
public interface IPlatformNetworkOperation<out T> : IPlatformNetworkOperation
{
    T Result { get; }
}
public enum PlatformNetworkOperationStatus { Running, Succeeded, Failed }
public interface IPlatformTcpStreamListener : IDisposable
{
    IPEndPoint LocalEndPoint { get; }
    Task<IPlatformTcpStreamConnection> AcceptAsync(CancellationToken cancellationToken = default);
}

public interface IPlatformTcpStreamConnection : IDisposable
{
    EndPoint LocalEndPoint { get; }
    EndPoint RemoteEndPoint { get; }
    Stream Stream { get; }
}
public interface IPlatformTcpTransport : IDisposable
{
    bool IsConnected { get; }
    EndPoint LocalEndPoint { get; }
    EndPoint RemoteEndPoint { get; }
    bool NoDelay { get; set; }

    IPlatformNetworkOperation Connect(string host, int port);
    IPlatformNetworkOperation Send(ReadOnlyMemory<byte> data);
    IPlatformNetworkOperation<int> Receive(Memory<byte> buffer);
    bool TrySend(ReadOnlySpan<byte> data, out int count);
    bool TryReceive(Span<byte> buffer, out int count);
    void Close();
}
public interface IPlatformUdpTransport : IDisposable
{
    IPEndPoint LocalEndPoint { get; }
    IPEndPoint RemoteEndPoint { get; }

    void Connect(string host, int port);
    IPlatformNetworkOperation<int> Send(ReadOnlyMemory<byte> data, IPEndPoint? remoteEndPoint = null);
    IPlatformNetworkOperation<PlatformNetworkDatagram> Receive();
    void Close();
}
public interface IPlatformSocketTransportFactory
{
    IPlatformTcpTransport CreateTcpTransport();
    IPlatformUdpTransport CreateUdpTransport(IPEndPoint? localEndPoint = null);
}
public interface IPlatformTcpStreamFactory
{
    IPlatformTcpStreamListener Listen(IPEndPoint endPoint, int backlog = 16);
    Task<IPlatformTcpStreamConnection> ConnectAsync(
        string host, int port, bool noDelay = true,
        CancellationToken cancellationToken = default);
}
