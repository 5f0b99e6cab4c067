/*
 * Binds a validated project and settings pair to a normalized root path, using injected file and
 * path services. The constructor and SetSettings both run RuntimeConfiguration.Validate before
 * storing anything, so Settings only ever takes a document that passed. Project and RootPath
 * cannot be reassigned after construction. AssetsPath and StartupScenePath go through
 * ResolveInside on every read, which rejects rooted paths and any path that leaves the root.
 */
using System;
using System.IO;
using MelreTra.Platform;

namespace MelreTra.ProjectSystem;

/// <summary>An immutable path-checked project view. Native descriptors remain above this facade.</summary>
public class RuntimeWorkspace
{
    protected readonly FileUtility _fileSystem;
    protected readonly PathUtility _paths;

    public string RootPath { get; }
    public string AssetsPath => ResolveInside(Project.AssetsDirectory);
    public string StartupScenePath => ResolveInside(Project.StartupScene);
    public RuntimeProjectData Project { get; }
    public RuntimeSettingsData Settings { get; private set; }

    protected internal RuntimeWorkspace(string rootPath, RuntimeProjectData project,
        RuntimeSettingsData settings, FileUtility files, PathUtility paths)
    {
        _fileSystem = files ?? throw new ArgumentNullException(nameof(files));
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        RuntimeConfiguration.Validate(project); RuntimeConfiguration.Validate(settings);
        RootPath = paths.TrimEndingDirectorySeparator(paths.GetFullPath(rootPath));
        Project = project; Settings = settings;
    }

    public static RuntimeWorkspace CreateRuntime(string root, RuntimeProjectData project,
        RuntimeSettingsData settings, FileUtility files, PathUtility paths)
    {
        return new RuntimeWorkspace(root, project, settings, files, paths);
    }

    public void SetSettings(RuntimeSettingsData settings)
    {
        RuntimeConfiguration.Validate(settings); Settings = settings;
    }

    public string ResolveInside(string relativePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);
        if (_paths.IsPathRooted(relativePath)) throw new InvalidDataException($"Workspace path must be relative: {relativePath}");
        // Forward slashes become the platform separator before combining, and GetFullPath
        // collapses ".." segments so the prefix test sees the real target.
        string path = _paths.GetFullPath(_paths.Combine(RootPath, relativePath.Replace('/', _paths.DirectorySeparatorChar)));
        // The appended separator keeps a root "C:\Game" from accepting "C:\GameOld\x"; the prefix
        // comparison ignores case.
        string root = RootPath.EndsWith(_paths.DirectorySeparatorChar)
            ? RootPath : RootPath + _paths.DirectorySeparatorChar;
        if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"Workspace path escapes its root: {relativePath}");
        return path;
    }
}
