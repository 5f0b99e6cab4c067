/*
 * Finds the installation root from an explicit directory, the MELRETRA_HUB_DIRECTORY variable, or
 * the running executable's folder. Layouts are tried in order: a Hub or publication at the start
 * folder, then a "Hub" folder inside such a layout, then an "Engine" folder beside the Launcher.
 * Last, it walks up to a repository holding src\MelreTra.sln. The engine catalog and the Temp path
 * both build on this root.
 */
namespace MelreTra.Launcher;

/// <summary>Resolves process resources from either launcher or Hub packaging.</summary>
internal static class LauncherInstallationPaths
{
    /// <summary>Returns the process-scratch directory below a Launcher or Hub installation root.</summary>
    internal static string ResolveTemporaryDirectory(string installationRoot)
        => Path.Combine(Path.GetFullPath(installationRoot), "Temp");

    /// <summary>Returns the publication or current repository root from an executable directory.</summary>
    internal static string ResolveRoot(string? baseDirectory = null)
    {
        // An explicit base directory always takes precedence over MELRETRA_HUB_DIRECTORY.
        if (baseDirectory is null)
        {
            // An empty variable counts as unset and falls through to executable-based detection.
            string? hubOverride = Environment.GetEnvironmentVariable("MELRETRA_HUB_DIRECTORY");
            if (!string.IsNullOrEmpty(hubOverride)) return Path.GetFullPath(hubOverride);
        }

        // ProcessPath can be null or empty, and then AppContext.BaseDirectory becomes the start.
        string? executableDirectory = Environment.ProcessPath is { Length: > 0 } processPath
            ? Path.GetDirectoryName(Path.GetFullPath(processPath))
            : null;
        DirectoryInfo start = new(Path.GetFullPath(baseDirectory ?? executableDirectory ?? AppContext.BaseDirectory));
        // The process-name check applies only without an explicit base directory, so tests that
        // pass a directory are not affected by which executable runs them.
        if (File.Exists(Path.Combine(start.FullName, "MelreTra.Hub.exe")) ||
            (baseDirectory is null && string.Equals(Path.GetFileName(Environment.ProcessPath), "MelreTra.Hub.exe", StringComparison.OrdinalIgnoreCase)) ||
            (Directory.Exists(Path.Combine(start.FullName, "BEgine")) && Directory.Exists(Path.Combine(start.FullName, "Packages"))))
            return start.FullName;

        // A start folder named "Hub" whose parent holds both BEgine and Packages resolves to that
        // parent.
        if (start.Name.Equals("Hub", StringComparison.OrdinalIgnoreCase) && start.Parent is { } hubParent &&
            Directory.Exists(Path.Combine(hubParent.FullName, "BEgine")) &&
            Directory.Exists(Path.Combine(hubParent.FullName, "Packages")))
            return hubParent.FullName;

        string engineDirectory = Path.Combine(start.FullName, "Engine");
        if (File.Exists(Path.Combine(engineDirectory, "MelreTra.Hub.exe")) ||
            (File.Exists(Path.Combine(start.FullName, "MelreTra.Launcher.exe")) &&
             Directory.Exists(Path.Combine(engineDirectory, "BEgine")) &&
             Directory.Exists(Path.Combine(engineDirectory, "Packages"))))
            return engineDirectory;
        // Without a Launcher executable or assembly in start, start is returned unchanged, so the
        // repository walk runs only from Launcher build output.
        if (!File.Exists(Path.Combine(start.FullName, "MelreTra.Launcher.exe")) &&
            !File.Exists(Path.Combine(start.FullName, "MelreTra.Launcher.dll")))
            return start.FullName;

        // The nearest ancestor wins. From C:\r\Engine\src\L\bin, C:\r\Engine has src\MelreTra.sln,
        // so the result is C:\r\Engine\Engine.
        for (DirectoryInfo? current = start; current is not null; current = current.Parent)
        {
            // At each level this nested check runs before the direct one.
            if (File.Exists(Path.Combine(current.FullName, "Engine", "src", "MelreTra.sln")))
                return Path.Combine(current.FullName, "Engine", "Engine");
            if (File.Exists(Path.Combine(current.FullName, "src", "MelreTra.sln")))
                return Path.Combine(current.FullName, "Engine");
        }
        // Reached when no ancestor up to the filesystem root holds the solution file.
        return start.FullName;
    }
}
