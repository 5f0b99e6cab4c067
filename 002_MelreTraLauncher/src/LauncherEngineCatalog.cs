/*
 * Scans an engines root for "BEgine-*" subdirectories that hold MelreTra.Editor.exe and turns each
 * into a LauncherEngineInfo. Its version is the folder-name suffix and its description is the
 * first paragraph of Editor\Readme.md. The list is sorted newest first. Unless a caller passes a
 * root, the root is the "BEgine" folder under LauncherInstallationPaths.ResolveRoot.
 */
namespace MelreTra.Launcher;

/// <summary>Discovers first-party engine installations published by the editor update workflow.</summary>
internal sealed class LauncherEngineCatalog
{
    private readonly string? _baseDirectory;

    /// <summary>Creates a catalog for the production layout or an explicit base directory.</summary>
    public LauncherEngineCatalog(string? baseDirectory = null) => _baseDirectory = baseDirectory;

    /// <summary>Returns the conventional directory that releases and local editor-update layouts use.</summary>
    internal string ResolveEnginesRoot() => Path.Combine(LauncherInstallationPaths.ResolveRoot(_baseDirectory), "BEgine");

    /// <summary>Returns directories containing runnable editors, with higher semantic versions first.</summary>
    internal IReadOnlyList<LauncherEngineInfo> Discover(string? enginesRoot = null)
    {
        // A relative root is resolved against the current directory, and a missing root yields an
        // empty list instead of an exception.
        string resolvedEnginesRoot = Path.GetFullPath(enginesRoot ?? ResolveEnginesRoot());
        if (!Directory.Exists(resolvedEnginesRoot)) return [];
        return Directory.EnumerateDirectories(resolvedEnginesRoot, "BEgine-*", SearchOption.TopDirectoryOnly)
            .Where(directory => File.Exists(Path.Combine(directory, "MelreTra.Editor.exe")))
            .Select(directory => new LauncherEngineInfo
            {
                Version = Path.GetFileName(directory)["BEgine-".Length..],
                DirectoryPath = directory,
                Description = ReadIntroduction(directory)
            })
            .OrderByDescending(engine => {
                // Only the part before the first hyphen is parsed, so "1.2.0-rc" compares as
                // 1.2.0. An unparsable core becomes Version() and sorts last.
                string coreVersion = engine.Version.Split('-')[0];
                // For example, 1.10.0, 1.2.0 and 1.2.0-rc sort in that order: numeric first, then
                // release (false) before prerelease (true), then the full string descending.
                return Version.TryParse(coreVersion, out Version? result) ? result : new Version();
            })
            .ThenBy(engine => engine.Version.Contains('-'))
            .ThenByDescending(engine => engine.Version, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Skips leading blank, heading and image lines, collects the next run of text lines without
    /// backticks, and joins them with single spaces.
    /// </summary>
    private static string ReadIntroduction(string directory)
    {
        string readmePath = Path.Combine(directory, "Editor", "Readme.md");
        if (!File.Exists(readmePath)) return "No introduction is included with this engine version.";
        try
        {
            List<string> paragraph = [];
            foreach (string source in File.ReadLines(readmePath))
            {
                string trimmed = source.Trim();
                if (trimmed.Length == 0 || trimmed.StartsWith('#') || trimmed.StartsWith("![", StringComparison.Ordinal))
                {
                    // The first separator line after collected text ends the paragraph, so later
                    // sections are never read.
                    if (paragraph.Count > 0) break;
                    continue;
                }
                paragraph.Add(trimmed.Replace("`", string.Empty));
            }

            return paragraph.Count > 0 ? string.Join(" ", paragraph) : "No introduction is included with this engine version.";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access failures are turned into this message; other exceptions
            // propagate to Discover.
            return "The introduction could not be read.";
        }
    }
}
