/*
 * Finds the newest installed .NET 10 Windows Desktop Runtime and SDK by running the dotnet host
 * with --list-runtimes and --list-sdks and parsing its output into a snapshot. InstallAsync builds
 * on that check. It returns early when both are present, reads the release JSON for the missing
 * parts, and downloads each installer into a fresh temporary folder. Each download is
 * hash-checked, then the installers run one by one and their exit codes are interpreted. Progress
 * goes out as staged reports ("check", "release", "download", "verify", "install"). The temporary
 * folder is removed whether the run succeeds, is cancelled or throws.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using MelreTra.ProjectSystem;

namespace MelreTra.Launcher;

/// <summary>
/// All four values default to null, which is the result when the dotnet host lists nothing usable.
/// </summary>
internal sealed record DotNetEnvironmentSnapshot(
 string? DesktopRuntimeVersion=null,
 string? SdkVersion=null,
 string? RuntimeRoot=null,
 string? SdkRoot=null) {
 /// <summary>
 /// A component counts as present only when both its version and its root folder were parsed.
 /// </summary>
 public bool HasDesktopRuntime=>DesktopRuntimeVersion is not null&&RuntimeRoot is not null;

 public bool HasSdk=>SdkVersion is not null&&SdkRoot is not null;

 public bool IsReady=>HasDesktopRuntime&&HasSdk;

 /// <summary>
 /// The runtime root is two levels above the listed shared folder, for example C:\Program
 /// Files\dotnet\shared\Microsoft.WindowsDesktop.App gives C:\Program Files\dotnet.
 /// </summary>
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

/// <summary>
/// Completed and Total carry byte counts during the "download" stage and stay 0 in the other
/// stages.
/// </summary>
internal sealed record DotNetEnvironmentProgress(
 string Stage,
 string Message,
 long Completed=0,
 long Total=0,
 double? Percent=null) {
 /// <summary>
 /// BytesReceived and TotalBytes are aliases of Completed and Total.
 /// </summary>
 public long BytesReceived=>Completed;
 public long TotalBytes=>Total;
}

/// <summary>
/// Installed, RestartRequired and Cancelled describe this run, while Snapshot is the state checked
/// after it.
/// </summary>
internal sealed record DotNetEnvironmentInstallResult(
 DotNetEnvironmentSnapshot Snapshot,
 bool Installed=false,
 bool RestartRequired=false,
 bool Cancelled=false) {
 public bool IsReady=>Snapshot.IsReady;
}

/// <summary>
/// Finds the .NET 10 Desktop Runtime and SDK that opening a project needs, from what the dotnet
/// host on PATH lists, and installs the missing ones with Microsoft's installers.
/// </summary>
internal static class DotNetEnvironmentOperation
{
    /// <summary>
    /// Checks again, downloads the installers of the missing components that the release
    /// information names, verifies every SHA-512 before any installer runs, runs each and waits for
    /// it, then checks again.
    /// </summary>
    internal static async Task<DotNetEnvironmentInstallResult> InstallAsync(string releaseInformation, IProgress<DotNetEnvironmentProgress> progress, CancellationToken token)
    {
        progress.Report(new("check", "Checking installed .NET environments..."));
        var before = await CheckAsync(token).ConfigureAwait(false);
        // Nothing is downloaded when both components are already present, and Installed stays
        // false.
        if (before.IsReady) return new(before);
        progress.Report(new("release", "Reading Microsoft's .NET release information..."));
        // Keeps only the installers for missing parts, so a machine with the SDK but no Desktop
        // Runtime downloads just the runtime.
        var installers = (await ReadInstallersAsync(new Uri(releaseInformation), token).ConfigureAwait(false))
            .Where(installer => installer.IsSdk ? !before.HasSdk : !before.HasDesktopRuntime).ToArray();
        // A GUID-named folder keeps separate runs from sharing or overwriting installer files.
        var folder = Path.Combine(Path.GetTempPath(), "melretra-dotnet-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            var files = new List<string>();
            // All downloads finish first, and each one's SHA-512 is checked, so a mismatch throws
            // before any installer starts.
            foreach (var installer in installers) files.Add(await DownloadAsync(installer, folder, progress, token).ConfigureAwait(false));
            var restart = false;
            progress.Report(new("install", "Complete or cancel the installation in the Microsoft installer window."));
            foreach (var file in files)
            {
                using var process = Process.Start(new ProcessStartInfo(file, "/install /norestart") { UseShellExecute = false })!;
                await process.WaitForExitAsync(token).ConfigureAwait(false);
                // Windows Installer's codes: 1641 and 3010 install but need a restart, 1602 is the user's cancel.
                switch (process.ExitCode)
                {
                    case 0:
                        break;
                    case 1641 or 3010:
                        restart = true;
                        break;
                    case 1602:
                        // A user cancel skips the remaining installers and reports the state found
                        // by a fresh check.
                        return new(await CheckAsync(token).ConfigureAwait(false), Cancelled: true);
                    // Any exit code other than 0, 1641, 3010 or 1602 stops the run with an
                    // exception.
                    case var code:
                        throw new InvalidOperationException($"{Path.GetFileName(file)} exited with code {code}.");
                }
            }
            progress.Report(new("check", "Checking installed .NET environments..."));
            // Installed is true when at least one installer ran to a success code.
            return new(await CheckAsync(token).ConfigureAwait(false), Installed: files.Count > 0, RestartRequired: restart);
        }
        finally
        {
            // Runs on success, cancel and exception alike, deleting the downloaded installers
            // recursively.
            Directory.Delete(folder, true);
        }
    }

    /// <summary>The Windows Desktop Runtime and SDK installers (x64) of the channel's latest release.</summary>
    private static async Task<DotNetEnvironmentInstaller[]> ReadInstallersAsync(Uri address, CancellationToken token)
    {
        using var response = await WebRequest.Create(address).GetResponseAsync().ConfigureAwait(false);
        using var document = await JsonDocument.ParseAsync(response.GetResponseStream(), cancellationToken: token).ConfigureAwait(false);
        var latest = document.RootElement.GetProperty("latest-release").GetString();
        // Picks the release entry whose version equals "latest-release", and First throws if none
        // does.
        var release = document.RootElement.GetProperty("releases").EnumerateArray().First(item => item.GetProperty("release-version").GetString() == latest);
        DotNetEnvironmentInstaller Installer(string component, bool isSdk)
        {
            var part = release.GetProperty(component);
            // Selects the x64 Windows executable installer, skipping other package types for the
            // same runtime identifier.
            var file = part.GetProperty("files").EnumerateArray().First(item => item.GetProperty("rid").GetString() == "win-x64"
                && item.GetProperty("name").GetString()!.EndsWith(".exe", StringComparison.OrdinalIgnoreCase));
            return new(part.GetProperty("version").GetString()!, new Uri(file.GetProperty("url").GetString()!), file.GetProperty("hash").GetString()!, isSdk);
        }
        // The runtime comes first, so when both are missing the Desktop Runtime installer runs
        // before the SDK's.
        return [Installer("windowsdesktop", false), Installer("sdk", true)];
    }

    /// <summary>Downloads an installer under the name its address gives, with progress, and verifies its SHA-512.</summary>
    private static async Task<string> DownloadAsync(DotNetEnvironmentInstaller installer, string folder, IProgress<DotNetEnvironmentProgress> progress, CancellationToken token)
    {
        // The file is named after the last segment of the download URL's path.
        var path = Path.Combine(folder, Path.GetFileName(installer.Url.LocalPath));
        using (var response = await WebRequest.Create(installer.Url).GetResponseAsync().ConfigureAwait(false))
        using (var source = response.GetResponseStream())
        using (var target = File.Create(path))
        {
            var buffer = new byte[81920];
            long received = 0;
            for (int read; (read = await source.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0;)
            {
                await target.WriteAsync(buffer, 0, read, token).ConfigureAwait(false);
                received += read;
                // ContentLength is -1 when the server sends no length, so Percent is null; 50 MB
                // of 200 MB received gives 25.0.
                progress.Report(new("download", "Downloading missing .NET components...", received, response.ContentLength,
                    response.ContentLength > 0 ? 100.0 * received / response.ContentLength : null));
            }
        }
        progress.Report(new("verify", "Verifying the Microsoft installer..."));
        using var sha512 = SHA512.Create();
        using var stream = File.OpenRead(path);
        // The computed hash is lowercase hex and is compared case-insensitively with the release's
        // hash string.
        if (!Convert.ToHexStringLower(sha512.ComputeHash(stream)).Equals(installer.Sha512, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"{Path.GetFileName(path)} does not match the SHA-512 of Microsoft's release information.");
        return path;
    }

    internal static async Task<DotNetEnvironmentSnapshot> CheckAsync(CancellationToken token)
    {
        // Each line reads "<name> <version> [<folder>]" for runtimes and "<version> [<folder>]" for SDKs.
        static (string? Version, string? Folder) Newest(IEnumerable<string> lines, string prefix) => lines
            .Where(line => line.StartsWith(prefix + "10.", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
            .Select(line => line[prefix.Length..])
            .Select(line => ((string?)line[..line.IndexOf(' ')], (string?)line[(line.IndexOf('[') + 1)..^1]))
            .OrderByDescending(entry => entry.Item1, BPackageVersion.Comparer)
            .FirstOrDefault();
        // For a line such as "Microsoft.WindowsDesktop.App 10.0.1
        // [C:\dotnet\shared\Microsoft.WindowsDesktop.App]", removing the prefix leaves version
        // "10.0.1" and the folder between the brackets. Only major version 10 is accepted, and
        // when no line matches, the default tuple gives nulls.
        var desktop = Newest(await ListAsync("--list-runtimes", token).ConfigureAwait(false), "Microsoft.WindowsDesktop.App ");
        // SDK lines have no name, so the empty prefix leaves "10.0.100 [C:\dotnet\sdk]", and the
        // root is the sdk folder's parent.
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
            // Output is read to the end before waiting for exit, so a full output pipe cannot
            // stall the child process.
            var output = await dotnet.StandardOutput.ReadToEndAsync(token).ConfigureAwait(false);
            await dotnet.WaitForExitAsync(token).ConfigureAwait(false);
            // Splitting on both CR and LF with empty entries removed handles CRLF output without
            // producing blank lines.
            return output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // No dotnet host on PATH: nothing is installed.
            return [];
        }
    }
}
