/*
 * Places the nodes of a package dependency graph on a canvas and builds a drawable path for every
 * edge. Nodes are grouped by LauncherPackageGraph.FindComponents, groups get columns by
 * longest-chain depth, and nodes with edges are stacked in those columns, followed by edgeless
 * nodes in extra columns. Each route's GraphicsPath belongs to the layout until Dispose, and Build
 * disposes partly built routes if arranging throws.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace MelreTra.Launcher;

internal sealed class PackageGraphLayout : IDisposable
{
    internal Dictionary<string, RectangleF> Nodes { get; } = new(StringComparer.OrdinalIgnoreCase);
    internal Dictionary<string, int> Columns { get; } = new(StringComparer.OrdinalIgnoreCase);
    internal List<PackageGraphEdgeRoute> Routes { get; } = [];
    internal SizeF ContentSize { get; private set; }

    /// <summary>
    /// Every node id must be a key of sizes and every edge endpoint must be a node, otherwise a
    /// lookup throws and the catch releases paths already made.
    /// </summary>
    internal static PackageGraphLayout Build(LauncherPackageGraph graph,
        IReadOnlyDictionary<string, SizeF> sizes, float scale)
    {
        var layout = new PackageGraphLayout();
        try
        {
            layout.Arrange(graph, sizes, scale);
            return layout;
        }
        catch
        {
            layout.Dispose();
            throw;
        }
    }

    private void Arrange(LauncherPackageGraph graph, IReadOnlyDictionary<string, SizeF> sizes,
        float scale)
    {
        // With no nodes everything stays empty and ContentSize stays zero, which also avoids Max
        // over an empty sequence below.
        if (graph.Nodes.Count == 0)
            return;

        var outgoing = graph.Edges.Select((edge, index) => (edge, index))
            .ToLookup(item => item.edge.Source, StringComparer.OrdinalIgnoreCase);
        var incoming = graph.Edges.Select((edge, index) => (edge, index))
            .ToLookup(item => item.edge.Target, StringComparer.OrdinalIgnoreCase);
        var components = LauncherPackageGraph.FindComponents(
            graph.Nodes.Select(node => node.Id),
            id => outgoing[id].Select(item => item.edge.Target));
        var owners = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var component = 0; component < components.Count; component++)
            foreach (var id in components[component])
                owners.Add(id, component);

        // Links between the same two components are deduplicated, so repeated edges count once
        // toward indegree.
        var componentLinks = graph.Edges.Select(edge => (
                source: owners[edge.Source],
                target: owners[edge.Target]))
            .Where(link => link.source != link.target)
            .ToHashSet()
            .ToArray();
        var indegrees = new int[components.Count];
        var columns = new int[components.Count];
        foreach (var (_, target) in componentLinks)
            indegrees[target]++;

        var ready = new Queue<int>(Enumerable.Range(0, components.Count)
            .Where(index => indegrees[index] == 0));
        var targets = componentLinks.ToLookup(link => link.source, link => link.target);
        // Kahn-style pass giving each component its longest chain of incoming links: with A→B, B→C
        // and A→C, C is dequeued after both predecessors and lands in column 2. A component whose
        // indegree never reaches zero is never dequeued and keeps what its processed predecessors
        // gave it.
        while (ready.TryDequeue(out var component))
            foreach (var target in targets[component])
            {
                columns[target] = Math.Max(columns[target], columns[component] + 1);
                if (--indegrees[target] == 0)
                    ready.Enqueue(target);
            }
        foreach (var node in graph.Nodes)
            Columns.Add(node.Id, columns[owners[node.Id]]);

        // Multi-step dependency arrows share routing lanes. Long arrows use above-chain lanes,
        // while short and backward arrows use the gutter reserved to the right of each column.
        var forwardLanes = new Dictionary<int, float>();
        // Only edges jumping more than one column rightward get a lane, at 16, 26, 36 … times
        // scale in edge order.
        for (var index = 0; index < graph.Edges.Count; index++)
        {
            var edge = graph.Edges[index];
            if (Columns[edge.Target] - Columns[edge.Source] > 1)
                forwardLanes.Add(index, (16 + forwardLanes.Count * 10) * scale);
        }
        // The header grows with the lane count so every lane lies above the first node row: three
        // lanes need 26 + 30 = 56, beating the minimum of 40.
        var headerHeight = Math.Max(40, 26 + forwardLanes.Count * 10) * scale;

        var linked = graph.Edges
            .SelectMany(edge => new[] { edge.Source, edge.Target })
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only nodes touching an edge are placed by column; a column with none of them takes no
        // space.
        var columnGroups = graph.Nodes
            .Where(node => linked.Contains(node.Id))
            .GroupBy(node => Columns[node.Id])
            .OrderBy(group => group.Key)
            .ToArray();
        var columnLeft = new Dictionary<int, float>();
        var columnGap = 20f * scale;
        var x = columnGap;
        foreach (var group in columnGroups)
        {
            var y = headerHeight;
            var width = group.Max(node => sizes[node.Id].Width);
            foreach (var node in group.OrderBy(node => node.Title, StringComparer.OrdinalIgnoreCase)
                                      .ThenBy(node => node.Id, StringComparer.OrdinalIgnoreCase))
            {
                Nodes.Add(node.Id, new RectangleF(new PointF(x, y), sizes[node.Id]));
                y += sizes[node.Id].Height + 14 * scale;
            }

            // The right edge of the column's widest node is stored; the 64*scale step after it is
            // the gutter the routes bend through.
            columnLeft.Add(group.Key, x + width);
            x += width + 64 * scale;
        }

        // Edgeless nodes fill columns as tall as the tallest linked column, or a near-square grid
        // when nothing is linked: 10 nodes give ceil(sqrt 10) = 4 per column, so columns of 4, 4
        // and 2.
        var columnCount = columnGroups.Length == 0
            ? Math.Max(1, (int)Math.Ceiling(Math.Sqrt(graph.Nodes.Count)))
            : columnGroups.Max(group => group.Count());
        var standalone = graph.Nodes.Where(node => !linked.Contains(node.Id));
        foreach (var rowNodes in standalone.Chunk(columnCount))
        {
            var y = headerHeight;
            foreach (var node in rowNodes)
            {
                Nodes.Add(node.Id, new RectangleF(new PointF(x, y), sizes[node.Id]));
                y += sizes[node.Id].Height + 14 * scale;
            }

            x += rowNodes.Max(node => sizes[node.Id].Width) + 22 * scale;
        }

        foreach (var edgesBySource in outgoing)
        {
            var edges = edgesBySource.ToArray();
            for (var outgoingIndex = 0; outgoingIndex < edges.Length; outgoingIndex++)
            {
                var (edge, index) = edges[outgoingIndex];
                var incomingEdges = incoming[edge.Target].ToArray();
                var incomingIndex = Array.FindIndex(incomingEdges, item => item.index == index);
                var sourceNode = Nodes[edge.Source];
                var targetNode = Nodes[edge.Target];
                // Anchors are spread evenly along each side: three outgoing edges start at 1/4,
                // 2/4 and 3/4 of the source height, and the end uses this edge's position among
                // the target's incoming edges.
                var start = new PointF(sourceNode.Right,
                    sourceNode.Top + sourceNode.Height * (outgoingIndex + 1) / (edges.Length + 1));
                var end = new PointF(targetNode.Left,
                    targetNode.Top + targetNode.Height *
                        (incomingIndex + 1) / (incomingEdges.Length + 1));
                var path = new GraphicsPath();
                try
                {
                    if (Columns[edge.Source] == Columns[edge.Target])
                    {
                        // Same-column packages route through the wide gutter right of their shared column.
                        end.X = targetNode.Right;
                        // The end moves to the target's right side and the Bezier bulges to
                        // 48*scale past the column edge, 40*scale beyond the gutter entry.
                        var gutterStart = new PointF(columnLeft[Columns[edge.Source]] + 8 * scale, start.Y);
                        var gutterEnd = new PointF(gutterStart.X, end.Y);
                        var loop = columnLeft[Columns[edge.Source]] + 48 * scale;
                        path.AddLine(start, gutterStart);
                        path.AddBezier(gutterStart, new PointF(loop, start.Y), new PointF(loop, end.Y), gutterEnd);
                        path.AddLine(gutterEnd, end);
                    }
                    else if (forwardLanes.TryGetValue(index, out var laneY))
                    {
                        // Vertical legs are staggered by 7*scale per edge index modulo 5, and the
                        // run along laneY clears every node because lanes lie within the header.
                        var sourceX = columnLeft[Columns[edge.Source]] + (12 + index % 5 * 7) * scale;
                        var targetX = end.X - (12 + incomingIndex % 5 * 7) * scale;
                        path.AddLines([start, new PointF(sourceX, start.Y), new PointF(sourceX, laneY),
                            new PointF(targetX, laneY), new PointF(targetX, end.Y), end]);
                    }
                    else
                    {
                        // Short and backward handoffs wind through the wide gutter right of the source column.
                        var sourceX = columnLeft[Columns[edge.Source]] + 8 * scale;
                        var gutterEnd = new PointF(sourceX, start.Y);
                        // Control points sit half the horizontal span away, giving an S-curve; for
                        // a backward edge the span is negative, so the curve bends back left.
                        var controlOffset = (end.X - gutterEnd.X) / 2;
                        path.AddLine(start, gutterEnd);
                        path.AddBezier(gutterEnd,
                            new PointF(gutterEnd.X + controlOffset, start.Y),
                            new PointF(end.X - controlOffset, end.Y), end);
                    }

                    // An edge with no declarations also counts as optional, since All is true on
                    // an empty sequence.
                    Routes.Add(new PackageGraphEdgeRoute(index, path, path.GetBounds(),
                        start, end,
                        forwardLanes.TryGetValue(index, out var longForwardLaneY)
                            ? longForwardLaneY
                            : null,
                        edge.Declarations.All(declaration => declaration.Optional)));
                }
                catch
                {
                    path.Dispose();
                    throw;
                }
            }
        }

        // Routes are created grouped by source; the sort orders them by their Edge value.
        Routes.Sort((a, b) => a.Edge.CompareTo(b.Edge));
        // The 56*scale right margin exceeds the 48*scale a same-column loop reaches past its
        // column.
        ContentSize = new SizeF(Nodes.Values.Max(rect => rect.Right) + 56 * scale,
            Nodes.Values.Max(rect => rect.Bottom) + 20 * scale);
    }

    /// <summary>
    /// Clearing Routes makes a second Dispose harmless; node rectangles and columns are kept.
    /// </summary>
    public void Dispose()
    {
        foreach (var route in Routes)
            route.Path.Dispose();
        Routes.Clear();
    }
}
