/*
 * Picks the editor executable to launch for a project's engine version. An installed engine whose
 * version matches exactly wins, and its editor must exist or the call fails instead of falling
 * back. Only when no engine matches and the version equals the current engine version may the
 * configured editor path be used, and only if IsDevelopmentHost accepts it as a launcher-side or
 * source-tree build.
 */
namespace MelreTra.Launcher;

internal static class LauncherProjectEngineResolver
{
    internal static string Resolve(
        string engineVersion,
        IReadOnlyList<LauncherEngineInfo> engines,
        string configuredEditorPath)
    {
        MelreTra.ProjectSystem.BPackageVersion.Validate(engineVersion);
        ArgumentNullException.ThrowIfNull(engines);
        // Exact ordinal match; if the list holds several entries with that version, the first one
        // is used.
        LauncherEngineInfo? selected = engines.FirstOrDefault(candidate =>
            string.Equals(candidate.Version, engineVersion, StringComparison.Ordinal));
        if (selected is not null)
        {
            string selectedEditor = Path.GetFullPath(Path.Combine(selected.DirectoryPath, "MelreTra.Editor.exe"));
            if (File.Exists(selectedEditor))
            {
                return selectedEditor;
            }

            throw new FileNotFoundException(
                $"The editor for MelreTra {engineVersion} was not found at '{selectedEditor}'.",
                selectedEditor);
        }

        // Both conditions are needed, so a configured development editor is never used for a
        // project that targets a different engine version.
        if (string.Equals(engineVersion, EngineVersion.Current, StringComparison.Ordinal) &&
            IsDevelopmentHost(configuredEditorPath))
        {
            return Path.GetFullPath(configuredEditorPath);
        }

        throw new InvalidOperationException(
            $"MelreTra {engineVersion} is not installed. Install this engine version before opening the project.");
    }

    private static bool IsDevelopmentHost(string configuredEditorPath)
    {
        if (string.IsNullOrWhiteSpace(configuredEditorPath))
        {
            return false;
        }

        string fullPath = Path.GetFullPath(configuredEditorPath);
        // The file must exist and carry one of the two editor executable names, compared ignoring
        // case.
        if (!File.Exists(fullPath) ||
            (!Path.GetFileName(fullPath).Equals("MelreTra.Editor.exe", StringComparison.OrdinalIgnoreCase) &&
             !Path.GetFileName(fullPath).Equals("MelreTra.Editor.Host.exe", StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        DirectoryInfo directory = new(Path.GetDirectoryName(fullPath)!);
        // Starts at the editor's own folder, so a BEgine- prefix on that folder or any parent
        // rules the path out before either layout check.
        for (DirectoryInfo? cursor = directory; cursor is not null; cursor = cursor.Parent)
        {
            if (cursor.Name.StartsWith("BEgine-", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        // First layout: the editor sits beside the launcher (exe or dll), MelreTra.dll and one of
        // the two editor dlls.
        if ((File.Exists(Path.Combine(directory.FullName, "MelreTra.Launcher.exe")) ||
             File.Exists(Path.Combine(directory.FullName, "MelreTra.Launcher.dll"))) &&
            File.Exists(Path.Combine(directory.FullName, "MelreTra.dll")) &&
            (File.Exists(Path.Combine(directory.FullName, "MelreTra.Editor.dll")) ||
             File.Exists(Path.Combine(directory.FullName, "MelreTra.Editor.Host.dll"))))
        {
            return true;
        }

        // The nearest ancestor holding Engine/src/MelreTra.sln decides the result. The editor must
        // then sit under Temp/Engine/Build/bin/MelreTra.Editor.Host/ there.
        for (DirectoryInfo? cursor = directory; cursor is not null; cursor = cursor.Parent)
        {
            if (File.Exists(Path.Combine(cursor.FullName, "Engine", "src", "MelreTra.sln")))
            {
                string sourceRoot = cursor.FullName;
                string buildRoot = Path.Combine(sourceRoot, "Temp", "Engine", "Build");
                // The trailing separator keeps a sibling folder such as "MelreTra.Editor.Host2"
                // from matching.
                return fullPath.StartsWith(
                    Path.Combine(buildRoot, "bin", "MelreTra.Editor.Host") + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase);
            }
        }

        // Reached when neither layout holds and no ancestor contains the solution file.
        return false;
    }
}
