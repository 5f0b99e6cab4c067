/*
 * Serves package catalog snapshots over a named pipe derived from the packages root, with a named
 * mutex letting only one instance per root listen. The listener serves up to seven clients at
 * once. Each client's single YAML request is answered with a snapshot, a not-modified marker when
 * its revision matches, or an error message. Dispose cancels the shared token, waits for the
 * listener and its clients, then releases the mutex if this instance held it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using MelreTra.ProjectSystem;
using MelreTra.Tooling;

namespace MelreTra.Launcher;

internal sealed class LauncherPackageServer : IDisposable
{
    private const int MaximumClients = 7;

    private readonly LauncherPackageCatalog _catalog;
    private readonly string _root;
    private readonly CancellationTokenSource _stop = new();
    private readonly Mutex _ownership;
    private readonly bool _owner;
    private readonly Task? _listener;

    internal LauncherPackageServer(LauncherPackageCatalog catalog, string root)
    {
        _catalog = catalog;
        _root = Path.GetFullPath(root);
        var name = PackageCatalogTransport.PipeName(root);
        // Created unowned; the zero-timeout WaitOne below tries to take it without blocking.
        _ownership = new Mutex(false, name + ".Owner");
        try
        {
            _owner = _ownership.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            // The mutex can be abandoned when the owning process is force-terminated.
            _owner = true;
        }
        // A non-owner never listens; IsOwner reports which case applies.
        if (_owner)
        {
            _listener = ListenAsync(name);
        }
    }

    internal bool IsOwner => _owner;

    private async Task ListenAsync(string name)
    {
        var clients = new List<Task>();
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                // Completed clients are pruned; at the limit the loop waits for any client to
                // finish before accepting another.
                clients.RemoveAll(task => task.IsCompleted);
                if (clients.Count >= MaximumClients)
                {
                    await Task.WhenAny(clients).ConfigureAwait(false);
                    continue;
                }
                var pipe = new NamedPipeServerStream(name, PipeDirection.InOut,
                    MaximumClients + 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                try
                {
                    // Mono's wait does not watch the token; disposing the pipe ends it there.
                    using (_stop.Token.Register(pipe.Dispose))
                        await pipe.WaitForConnectionAsync(_stop.Token).ConfigureAwait(false);
                }
                catch
                {
                    // A failed or cancelled wait disposes the pipe; cancellation becomes
                    // OperationCanceledException, caught below, while other failures end the
                    // listener and resurface in Dispose through GetResult.
                    pipe.Dispose();
                    _stop.Token.ThrowIfCancellationRequested();
                    throw;
                }
                // Not awaited here, so clients run concurrently; the task is kept for the final
                // WhenAll.
                clients.Add(ServeAsync(pipe));
            }
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested)
        {
        }
        finally
        {
            // Waits for in-flight clients, so Dispose does not return while one is running.
            await Task.WhenAll(clients).ConfigureAwait(false);
        }
    }

    private async Task ServeAsync(NamedPipeServerStream pipe)
    {
        using var _ = pipe;
        // One 15-second budget covers both reading and writing, and stopping the server cancels it
        // too.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        try
        {
            PackageCatalogResponse response;
            try
            {
                var request = YamlUtility.Deserialize<PackageCatalogRequest>(
                    await PackageCatalogTransport.ReadAsync(pipe, timeout.Token).ConfigureAwait(false));
                if (request.ProtocolVersion != 1)
                {
                    throw new InvalidDataException(
                        "Unsupported package catalog protocol. Update Hub and Editor together.");
                }
                var snapshot = _catalog.GetSnapshot(_root, request.EngineVersion);
                // Equal revision strings yield NotModified with no snapshot; any other value,
                // including none, gets the full snapshot.
                response = request.Revision == snapshot.Revision
                    ? new PackageCatalogResponse { NotModified = true }
                    : new PackageCatalogResponse { Snapshot = snapshot };
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or
                                                ArgumentException or UnauthorizedAccessException)
            {
                // Errors of these types are sent back to the client as an Error response; other
                // exceptions propagate.
                response = new PackageCatalogResponse { Error = exception.Message };
            }
            await PackageCatalogTransport.WriteAsync(
                pipe, YamlUtility.Serialize(response), timeout.Token).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or
                                            OperationCanceledException or UnauthorizedAccessException)
        {
            // Failures while reading or writing, including the timeout, are only traced; the
            // client receives no reply.
            System.Diagnostics.Trace.WriteLine(exception.Message);
        }
    }

    /// <summary>
    /// Cancels first so the pending connection wait ends; a listener failure is rethrown, but the
    /// finally block still releases and disposes the mutex and token.
    /// </summary>
    public void Dispose()
    {
        _stop.Cancel();
        try
        {
            _listener?.GetAwaiter().GetResult();
        }
        finally
        {
            if (_owner) _ownership.ReleaseMutex();
            _ownership.Dispose();
            _stop.Dispose();
        }
    }
}
