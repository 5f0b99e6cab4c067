using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace MelreTra.Launcher;

internal sealed partial class GitRepositorySnapshot
{
    /// <summary>Deletes the snapshot's temporary clone.</summary>
    public void Dispose()
    {
        if (System.IO.Directory.Exists(Root)) DeleteDirectoryNative(Root);
    }
}

internal sealed partial class GitCommandException
{
    internal GitCommandException(string phase, bool timedOut, TimeSpan timeout, string detail)
        : base(timedOut ? $"Git {phase} timed out after {timeout.TotalSeconds:F0} s: {detail}" : $"Git {phase} failed: {detail}")
    {
        Phase = phase;
        TimedOut = timedOut;
        Timeout = timeout;
        Detail = detail;
    }
}

internal static partial class GitRepositoryDiagnostics
{
    /// <summary>Appends a redacted line for the snapshot at <paramref name="root"/> to the Hub's git log.</summary>
    internal static void Write(string root, string message)
        => AppendLine(Gate, "git.log", $"{DateTimeOffset.UtcNow:O} {Path.GetFileName(root)} {Redact(message)}");

    /// <summary>Traces the line and appends it to a log under the Hub's Logs folder; a log that cannot be written is only traced.</summary>
    internal static void AppendLine(object gate, string fileName, string line)
    {
        Trace.WriteLine(line);
        try
        {
            lock (gate) File.AppendAllText(Path.Combine(LauncherDataPaths.LogsPath, fileName), line + Environment.NewLine);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Trace.WriteLine(exception.Message);
        }
    }
}

/// <summary>A fresh address for github.com, pinned for git's retry when the cached one fails.</summary>
internal static class GitHostResolution
{
    /// <summary>"github.com:443:address" for git's http.curloptResolve, or null when DNS has no answer.</summary>
    internal static async Task<string?> TryResolveAsync(CancellationToken token)
    {
        try
        {
            var addresses = await Dns.GetHostAddressesAsync("github.com").ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            var address = addresses.FirstOrDefault(static item => item.AddressFamily == AddressFamily.InterNetwork) ?? addresses.FirstOrDefault();
            return address is null ? null
                : address.AddressFamily == AddressFamily.InterNetworkV6 ? $"github.com:443:[{address}]" : $"github.com:443:{address}";
        }
        catch (SocketException)
        {
            return null;
        }
    }
}
