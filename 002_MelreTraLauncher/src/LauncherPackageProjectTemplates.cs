/*
 * Copies project template files declared by packages into a fresh creation workspace. Each
 * package's Editor/tooling.json may name a projectTemplateDirectory. All files under that
 * directory are first gathered into a plan, with every target checked to stay inside the workspace
 * and not collide across packages. Only then are they copied, so a bad path or conflict aborts
 * before any file is written. Each path and all its ancestors are checked for reparse points while
 * planning and again just before copying.
 */
using System.Text.Json;

namespace MelreTra.Launcher;

internal static class LauncherPackageProjectTemplates
{
    internal static void Copy(LauncherProjectWorkspace workspace,
        IReadOnlyList<LauncherPackageInfo> packages)
    {
        var workspaceName = Path.GetFileName(workspace.RootPath);
        // Only a directory named ".melretra-project-" followed by a 32-hex-digit "N" GUID is
        // accepted; Substring(18) skips exactly that prefix.
        if (!workspaceName.StartsWith(".melretra-project-", StringComparison.Ordinal) ||
            !Guid.TryParseExact(workspaceName.Substring(18), "N", out _))
        {
            throw new InvalidOperationException(
                "Package project templates can only be installed into a new creation workspace.");
        }

        RejectLinks(workspace.RootPath);
        var operations = new List<(string Source, string Target)>();
        // Compared ignoring case, so a/README.md from one package and a/readme.md from another
        // count as a conflict.
        var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Ordering by Id makes the plan, and which conflict is reported first, deterministic.
        foreach (var package in packages.OrderBy(package => package.Id, StringComparer.OrdinalIgnoreCase))
        {
            var packageRoot = Path.GetFullPath(Path.Combine(package.DirectoryPath, "Editor"));
            var toolingPath = Path.Combine(packageRoot, "tooling.json");
            RejectLinks(toolingPath);
            // A package without tooling.json or without the property contributes nothing.
            if (!File.Exists(toolingPath)) continue;
            using var tooling = JsonDocument.Parse(File.ReadAllText(toolingPath));
            if (!tooling.RootElement.TryGetProperty("projectTemplateDirectory", out var directoryElement))
            {
                continue;
            }
            if (directoryElement.ValueKind != JsonValueKind.String)
            {
                throw new InvalidDataException("Project template directory must be a relative path.");
            }
            var relativeTemplate = directoryElement.GetString()!;
            var templateRoot = ResolveInside(packageRoot, relativeTemplate);
            RejectLinks(templateRoot);
            if (!Directory.Exists(templateRoot))
            {
                throw new DirectoryNotFoundException(
                    "Package project template is missing: " + templateRoot);
            }

            // Iterative depth-first walk; only files become operations, so empty directories are
            // not reproduced.
            var pending = new Stack<string>();
            pending.Push(templateRoot);
            while (pending.TryPop(out var directory))
            {
                RejectLinks(directory);
                foreach (var source in Directory.EnumerateFileSystemEntries(directory))
                {
                    RejectLinks(source);
                    if (Directory.Exists(source))
                    {
                        pending.Push(source);
                        continue;
                    }

                    // The file's path relative to the template root is reused under the workspace
                    // and checked again by ResolveInside.
                    var relative = Path.GetRelativePath(templateRoot, source);
                    var target = ResolveInside(workspace.RootPath, relative);
                    RejectLinks(target);
                    if (!targets.Add(target))
                    {
                        throw new InvalidDataException(
                            "Package project templates conflict at '" + target + "'.");
                    }
                    operations.Add((source, target));
                }
            }
        }

        // Each path is rechecked right before use, since the file system may change between
        // planning and copying.
        foreach (var (source, target) in operations)
        {
            RejectLinks(source);
            RejectLinks(target);
            // Parent directories are created as needed, and files already in the workspace are
            // overwritten.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(source, target, overwrite: true);
        }
    }

    /// <summary>
    /// Rejects empty, rooted, ".", "..", empty segments (e.g. "a//b") and any colon, then requires
    /// the result to lie strictly below root; appending the separator stops a root of C:\w from
    /// accepting C:\w2\x.
    /// </summary>
    private static string ResolveInside(string root, string relative)
    {
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) ||
            relative.Split('/', '\\').Any(IsInvalidSegment))
        {
            throw new InvalidDataException("Project template path must remain relative: " + relative);
        }

        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var path = Path.GetFullPath(Path.Combine(root, relative));
        if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Project template path escapes its root: " + relative);
        }

        return path;
    }

    /// <summary>
    /// Walks from the path up to the file system root, throwing on any existing component that is a
    /// reparse point; missing components are skipped so not-yet-created targets pass.
    /// </summary>
    private static void RejectLinks(string path)
    {
        for (var current = Path.GetFullPath(path);
             current is not null;
             current = Path.GetDirectoryName(current))
        {
            try
            {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                {
                    throw new InvalidDataException(
                        "Project templates cannot traverse symbolic links or junctions: " + current);
                }
            }
            catch (FileNotFoundException)
            {
            }
            catch (DirectoryNotFoundException)
            {
            }
        }
    }

    private static bool IsInvalidSegment(string segment) =>
        segment is "" or "." or ".." || segment.Contains(':');
}
