using System.Diagnostics;
using MelreTra.ProjectSystem;

namespace MelreTra.Launcher;

internal sealed record DotNetEnvironmentSnapshot(
 string? DesktopRuntimeVersion=null,
 string? SdkVersion=null,
 string? RuntimeRoot=null,
 string? SdkRoot=null) {
 /// <summary>
 /// Both version and root are required; a version alone does not count as installed.
 /// </summary>
 public bool HasDesktopRuntime=>DesktopRuntimeVersion is not null&&RuntimeRoot is not null;

 public bool HasSdk=>SdkVersion is not null&&SdkRoot is not null;

 public bool IsReady=>HasDesktopRuntime&&HasSdk;

 public string? DotNetRoot=>RuntimeRoot;

 /// <summary>
 /// Resolves the dotnet executable used for environment checks.
 /// </summary>
 public string? DotNetPath=>(SdkRoot??RuntimeRoot) is {} root
  ? Path.Combine(root,"dotnet.exe")
  : null;

 /// <summary>
 /// Returns the missing components needed for MelreTra.
 /// </summary>
 public string MissingComponents=>HasSdk&&HasDesktopRuntime
  ? string.Empty
  : HasSdk
   ? ".NET 10 Desktop Runtime (x64)"
   : HasDesktopRuntime
    ? ".NET 10 SDK (x64)"
    : ".NET 10 SDK and Desktop Runtime (x64)";
}

internal sealed record DotNetEnvironmentProgress(
 string Stage,
 string Message,
 long Completed=0,
 long Total=0,
 double? Percent=null) {
 /// <summary>
 /// Byte-named aliases for the generic counters, used when a stage reports a download.
 /// </summary>
 public long BytesReceived=>Completed;
 public long TotalBytes=>Total;
}

internal sealed record DotNetEnvironmentInstallResult(
 DotNetEnvironmentSnapshot Snapshot,
 bool Installed=false,
 bool RestartRequired=false,
 bool Cancelled=false) {
 public bool IsReady=>Snapshot.IsReady;
}

/// <summary>
/// Finds the .NET 10 Desktop Runtime and SDK that opening a project needs, from what the dotnet
/// host on PATH lists.
/// </summary>
internal static class DotNetEnvironmentOperation
{
    internal static async Task<DotNetEnvironmentSnapshot> CheckAsync(CancellationToken token)
    {
        // Each line reads "<name> <version> [<folder>]" for runtimes and "<version> [<folder>]" for SDKs.
        static (string? Version, string? Folder) Newest(IEnumerable<string> lines, string prefix) => lines
            .Where(line => line.StartsWith(prefix + "10.", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
            .Select(line => line[prefix.Length..])
            .Select(line => ((string?)line[..line.IndexOf(' ')], (string?)line[(line.IndexOf('[') + 1)..^1]))
            .OrderByDescending(entry => entry.Item1, BPackageVersion.Comparer)
            .FirstOrDefault();
        var desktop = Newest(await ListAsync("--list-runtimes", token).ConfigureAwait(false), "Microsoft.WindowsDesktop.App ");
        var sdk = Newest(await ListAsync("--list-sdks", token).ConfigureAwait(false), "");
        return new DotNetEnvironmentSnapshot(
            desktop.Version, sdk.Version,
            desktop.Folder is { } runtime ? Path.GetDirectoryName(Path.GetDirectoryName(runtime)) : null,
            sdk.Folder is { } kit ? Path.GetDirectoryName(kit) : null);
    }

    private static async Task<string[]> ListAsync(string argument, CancellationToken token)
    {
        try
        {
            using var dotnet = Process.Start(new ProcessStartInfo(OperatingSystem.IsWindows() ? "dotnet.exe" : "dotnet", argument)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            })!;
            var output = await dotnet.StandardOutput.ReadToEndAsync(token).ConfigureAwait(false);
            await dotnet.WaitForExitAsync(token).ConfigureAwait(false);
            return output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // No dotnet host on PATH: nothing is installed.
            return [];
        }
    }
}
