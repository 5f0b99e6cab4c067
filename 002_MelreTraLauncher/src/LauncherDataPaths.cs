/*
 * Resolves the launcher's data root on first use and builds settings, log, startup-status and
 * project log paths beneath it or beneath a project. Initialize chooses the root from environment
 * variables or the installation root. It then moves any settings file found in older locations
 * into Preferences/Hub before LauncherSettingsPath or LogsPath returns. Every path helper creates
 * its directory before returning.
 */
using System.Diagnostics;

namespace MelreTra.Launcher;

internal static class LauncherDataPaths
{
    /// <summary>
    /// Initialize runs on the first read of Root.Value, and that read comes from either property.
    /// </summary>
    private static readonly Lazy<string> Root = new(Initialize);

    internal static string LauncherSettingsPath => Path.Combine(Root.Value, "Preferences", "Hub", "LauncherSettings.yaml");
    /// <summary>
    /// The Logs directory is created on every read of this property.
    /// </summary>
    internal static string LogsPath => EnsureDirectory(Path.Combine(LauncherInstallationPaths.ResolveTemporaryDirectory(Root.Value), "Logs"));

    private static string Initialize()
    {
        // A non-empty MELRETRA_HUB_DIRECTORY takes precedence over MELRETRA_EDITOR_DATA_PATH.
        string? override_ = Environment.GetEnvironmentVariable("MELRETRA_HUB_DIRECTORY") is { Length: > 0 } hub
            ? hub
            : Environment.GetEnvironmentVariable("MELRETRA_EDITOR_DATA_PATH");
        // An override that is empty or only whitespace falls back to the installation root.
        string root = string.IsNullOrWhiteSpace(override_) ? LauncherInstallationPaths.ResolveRoot() : Path.GetFullPath(override_);
        string preferences = EnsureDirectory(Path.Combine(root, "Preferences", "Hub"));
        string target = Path.Combine(preferences, "LauncherSettings.yaml");
        // Candidates are tried in list order. The first existing one takes the target name, and
        // later ones get unique timestamped names under MigratedLegacy, so no file overwrites
        // another.
        List<string> legacy = [Path.Combine(root, "Preferences", "LauncherSettings.yaml")];

        string legacyDirectory = Path.Combine(root, "EditorData");
        if (Directory.Exists(legacyDirectory))
        {
            // The search covers all depths, but only these two exact relative paths are kept.
            legacy.AddRange(Directory.EnumerateFiles(legacyDirectory, "*", SearchOption.AllDirectories)
                .Where(path =>
                {
                    string relative = Path.GetRelativePath(legacyDirectory, path).Replace('\\', '/');
                    return relative is "LauncherSettings.yaml" or "Preferences/LauncherSettings.yaml";
                }));
        }

        legacy.Add(Path.Combine(root, "LauncherSettings.yaml"));
        legacy.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelreTra", "LauncherSettings.yaml"));
        foreach (string source in legacy)
        {
            try
            {
                if (!File.Exists(source))
                    continue;
                string destination = target;
                if (File.Exists(destination))
                    destination = Path.Combine(EnsureDirectory(Path.Combine(preferences, "MigratedLegacy")), $"LauncherSettings-{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.yaml");
                // The source is deleted only after a successful copy. If the delete fails, both
                // files remain, and the next start copies the source again into MigratedLegacy.
                File.Copy(source, destination);
                File.Delete(source);
            }
            catch (Exception caught) when (caught is IOException or UnauthorizedAccessException)
            {
                // A failure is logged and skips only that one file.
                Trace.WriteLine(caught);
            }
        }
        return root;
    }


    internal static string GetStartupStatusPath(string projectRoot, string token)
    {
        // The token must be 32 hex digits without hyphens. The "N" format writes lowercase, so
        // tokens that differ only in letter case map to the same file.
        if (!Guid.TryParseExact(token, "N", out Guid value))
            throw new ArgumentException("The editor startup token must be a 32-character GUID.", nameof(token));
        return Path.Combine(EnsureDirectory(Path.Combine(NormalizeProjectRoot(projectRoot), "Library", "Editor", "Startup")), $"{value:N}.yaml");
    }

    internal static string GetProjectLogPath(string projectRoot, string fileName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        // "editor.log" passes, while "logs/editor.log" and "editor.txt" are rejected.
        if (fileName.AsSpan().IndexOfAny('/', '\\') >= 0 || !fileName.EndsWith(".log", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("The project log file name must be a simple .log file name.", nameof(fileName));
        return Path.Combine(EnsureDirectory(Path.Combine(NormalizeProjectRoot(projectRoot), "Library", "Editor", "Logs")), fileName);
    }

    private static string NormalizeProjectRoot(string projectRoot)
    {
        string full = Path.GetFullPath(projectRoot);
        // A path to Project.yaml, or to any existing file, is reduced to its folder:
        // /p/Project.yaml gives /p.
        return File.Exists(full) || Path.GetFileName(full).Equals("Project.yaml", StringComparison.OrdinalIgnoreCase)
            ? Path.GetDirectoryName(full)! : full;
    }

    private static string EnsureDirectory(string directory)
    {
        Directory.CreateDirectory(directory);
        return directory;
    }
}
