/*
 * Opens an older on-disk project layout as a RuntimeWorkspace. Open accepts either a project
 * directory or the path to its Project.yaml. It reads that file and the optional
 * ProjectSettings/ProjectSettings.yaml beside it. It rejects either document unless its Format and
 * Version match the expected values. The private document types add those two fields to the
 * runtime data types, so the deserialized objects go straight to RuntimeWorkspace.CreateRuntime.
 */
using MelreTra.ProjectSystem;

namespace MelreTra.Platform;

public static class LegacyProjectWorkspace
{
    private sealed class ProjectDocument : RuntimeProjectData
    {
        public string Format { get; set; } = "MelreTra.Project";
        public int Version { get; set; } = 1;
    }

    private sealed class SettingsDocument : RuntimeSettingsData
    {
        public string Format { get; set; } = "MelreTra.ProjectSettings";
        public int Version { get; set; } = 3;
    }

    /// <summary>
    /// Joins RootPath with ProjectSettings using PathUtility.Current, not a caller-supplied
    /// PathUtility.
    /// </summary>
    public static string SettingsDirectory(RuntimeWorkspace workspace)
        => PathUtility.Current.Combine(workspace.RootPath, "ProjectSettings");

    public static RuntimeWorkspace Open(string path, FileUtility files, PathUtility paths)
    {
        var fullPath = paths.GetFullPath(path);
        // Example: an existing directory /game becomes /game/Project.yaml, and any other path is
        // taken as the project file itself.
        var projectPath = files.DirectoryExists(fullPath)
            ? paths.Combine(fullPath, "Project.yaml")
            : fullPath;
        // A file with another name, such as project.yml, is rejected even if it exists; the name
        // comparison ignores case.
        if (!files.FileExists(projectPath) ||
            !paths.GetFileName(projectPath).Equals("Project.yaml", StringComparison.OrdinalIgnoreCase))
        {
            throw new FileNotFoundException("The selected directory does not contain Project.yaml.", projectPath);
        }

        var projectDocument = YamlUtility.Deserialize<ProjectDocument>(files.ReadAllText(projectPath), false);
        if (projectDocument.Format != "MelreTra.Project" || projectDocument.Version != 1)
            throw new InvalidDataException("Unsupported legacy project document.");
        var root = paths.GetDirectoryName(projectPath)
            ?? throw new InvalidDataException("Project root is invalid.");
        var settingsPath = paths.Combine(root, "ProjectSettings", "ProjectSettings.yaml");
        // When the settings file is absent, a new SettingsDocument already carries Format
        // MelreTra.ProjectSettings and Version 3, so it passes the check below.
        var settingsDocument = files.FileExists(settingsPath)
            ? YamlUtility.Deserialize<SettingsDocument>(files.ReadAllText(settingsPath), false)
            : new SettingsDocument();
        if (settingsDocument.Format != "MelreTra.ProjectSettings" ||
            settingsDocument.Version != 3)
        {
            throw new InvalidDataException("Unsupported legacy project settings.");
        }

        return RuntimeWorkspace.CreateRuntime(
            root,
            projectDocument,
            settingsDocument,
            files,
            paths);
    }
}
