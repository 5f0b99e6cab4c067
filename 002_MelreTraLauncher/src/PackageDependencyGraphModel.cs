/*
 * Immutable records model a package dependency graph: nodes carry an id, optional package info and
 * a cycle flag, and each edge groups the dependency declarations behind one source-to-target link.
 */
namespace MelreTra.Launcher;

internal sealed record LauncherPackageDependency(string PackageId,
                                                 string Source,
                                                 string Target,
                                                 bool Optional);

internal sealed record LauncherPackageNode(string Id,
                                           LauncherPackageInfo? Package,
                                           bool InCycle)
{
    /// <summary>
    /// Falls back to Id when Package is null.
    /// </summary>
    internal string Title => Package?.DisplayName ?? Id;
}

internal sealed record LauncherPackageEdge(string Source,
                                           string Target,
                                           IReadOnlyList<LauncherPackageDependency> Declarations,
                                           bool Unavailable);
