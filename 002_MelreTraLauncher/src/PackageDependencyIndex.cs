/*
 * Indexes a package graph by node id and by each node's outgoing and incoming edges, with ids
 * compared case-insensitively. For any kind other than "All", edges keep only declarations from
 * that source kind, are re-marked unavailable, and are dropped when no declaration remains.
 * Adjacent reads the prebuilt, sorted neighbour arrays, and Describe renders an edge as localized
 * text.
 */
namespace MelreTra.Launcher;

/// <summary>Directed package dependency edges and graph-wide adjacency.</summary>
sealed class PackageDependencyIndex
{
    private readonly Dictionary<string, LauncherPackageEdge[]> _dependencies;
    private readonly Dictionary<string, LauncherPackageEdge[]> _dependents;

    internal PackageDependencyIndex(LauncherPackageGraph graph, string kind = "All")
    {
        Nodes = graph.Nodes.ToDictionary(static node => node.Id, StringComparer.OrdinalIgnoreCase);
        IReadOnlyList<LauncherPackageEdge> edges = kind == "All"
            ? graph.Edges
            : [.. graph.Edges.Select(edge =>
            {
                var declarations = edge.Declarations.Where(item => item.Source == kind).ToArray();
                // An edge is unavailable when its target node has no package, or when a
                // declaration needs a part the package lacks: a "runtime" target needs HasRuntime,
                // and any other target needs HasEditor.
                return edge with { Declarations = declarations, Unavailable = Nodes[edge.Target].Package is not { } target || declarations.Any(item => item.Target == "runtime" ? !target.HasRuntime : !target.HasEditor) };
            }).Where(edge => edge.Declarations.Count > 0)];
        Graph = kind == "All" ? graph : new(graph.Nodes, edges);
        // Keyed by source id, so each entry lists a package's dependencies.
        _dependencies = edges.GroupBy(static edge => edge.Source, StringComparer.OrdinalIgnoreCase).ToDictionary(static group => group.Key, group => Edges(group, false), StringComparer.OrdinalIgnoreCase);
        _dependents = edges.GroupBy(static edge => edge.Target, StringComparer.OrdinalIgnoreCase).ToDictionary(static group => group.Key, group => Edges(group, true), StringComparer.OrdinalIgnoreCase);
    }

    internal LauncherPackageGraph Graph { get; }
    internal IReadOnlyDictionary<string, LauncherPackageNode> Nodes { get; }

    /// <summary>
    /// An id with no edges in this direction yields an empty list rather than a lookup failure.
    /// </summary>
    internal IReadOnlyList<LauncherPackageEdge> Adjacent(string id, bool incoming) => (incoming ? _dependents : _dependencies).TryGetValue(id, out var edges) ? edges : [];

    internal string Describe(LauncherPackageEdge edge, HubLocalization language)
    {
        var relation = Nodes[edge.Source].Title + " → " + Nodes[edge.Target].Title;
        // Each declaration gives one line, and the unavailable note goes on a final line of its
        // own.
        return string.Join(Environment.NewLine, edge.Declarations.Select(item => $"{relation} [{language.Text(item.Source)} → {language.Text(item.Target)}]" + (item.Optional ? " · " + language.Text("Optional") : string.Empty))) + (edge.Unavailable ? Environment.NewLine + language.Text("Unavailable dependency") : string.Empty);
    }

    /// <summary>
    /// Sorts by the other endpoint's title, then by its id, so equal titles still order stably.
    /// </summary>
    private LauncherPackageEdge[] Edges(IEnumerable<LauncherPackageEdge> items, bool incoming) =>
        [.. items.OrderBy(edge => Nodes[incoming ? edge.Source : edge.Target].Title, StringComparer.OrdinalIgnoreCase).ThenBy(edge => incoming ? edge.Source : edge.Target, StringComparer.OrdinalIgnoreCase)];
}
