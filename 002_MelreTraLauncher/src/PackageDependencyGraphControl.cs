/*
 * Draws a package dependency graph as measured boxes joined by routed arrows, and lets the user
 * pan, zoom, hover for tooltips, click to select and double-click or press Enter to activate.
 * SetGraph stores the graph and rebuilds the layout only when SameGeometry reports a change;
 * otherwise only the highlights are refreshed. The focus is the selected node, or the hovered node
 * when nothing is selected. UpdateHighlights turns that focus into per-edge kinds and neighbour
 * sets, and OnPaint colours routes and boxes from them. The view is a Zoom and a screen offset,
 * mapped by World, and _fitOnResize keeps refitting on resize until the user pans or zooms.
 */
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;

namespace MelreTra.Launcher;

using Color = System.Drawing.Color;

internal sealed class PackageDependencyGraphControl : Control
{
    /// <summary>
    /// Starts as the empty graph, so SameGeometry and OnPaint have something to read before the
    /// first SetGraph.
    /// </summary>
    internal LauncherPackageGraph Graph { get; private set; } = LauncherPackageGraph.Empty;
    /// <summary>
    /// Node rectangles in world units, keyed by id and taken from the layout; set by LayoutNodes.
    /// </summary>
    private Dictionary<string, RectangleF>? _bounds;
    private readonly ToolTip _tooltip = new();
    private readonly Font _titleFont = new("Segoe UI", 10F, FontStyle.Bold);
    private readonly Font _badgeFont = new("Segoe UI", 8F);
    private readonly StringFormat _titleFormat = new() { FormatFlags = StringFormatFlags.NoWrap, Trimming = StringTrimming.EllipsisCharacter };
    private LauncherPalette? _palette;
    private HubLocalization _language = HubLocalization.system;
    private PackageGraphLayout? _layout;
    /// <summary>
    /// Case-insensitive, so selection and lookups accept ids that differ only in letter case.
    /// </summary>
    private Dictionary<string, LauncherPackageNode> _nodes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Targets of edges leaving the focus node; filled by UpdateHighlights.
    /// </summary>
    private readonly HashSet<string> _dependencies = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Sources of edges entering the focus node.
    /// </summary>
    private readonly HashSet<string> _dependents = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One entry per edge index: 0 is plain, 1 leaves the focus or is the hovered route, 2 enters
    /// the focus. Reallocated by LayoutNodes to the current edge count.
    /// </summary>
    private byte[] _edgeKinds = [];
    private SizeF _contentSize;
    private SizeF _requiredBadgeSize;
    private float _titleHeight;
    /// <summary>
    /// Screen position of the world origin; a world point p is drawn at _offset + p * Zoom.
    /// </summary>
    private PointF _offset;
    private PointF _panStart;
    private Point _mouseDown;
    /// <summary>
    /// _fitOnResize stays true until a pan or zoom, and Fit sets it again.
    /// </summary>
    private bool _dragging, _doubleClick, _fitOnResize = true;
    private string? _hovered;
    private PackageGraphEdgeRoute? _hoveredRoute;
    private string _emptyMessage = "No packages match the current type and search";
    private readonly AdjustableArrowCap _arrowCap = new(3.8f, 5f);
    private readonly Pen _routePen = new(Color.Transparent, 1.5f), _haloPen = new(Color.Transparent, 3.5f), _hitPen = new(Color.Transparent);
    private readonly Pen _outlinePen = new(Color.Transparent, 1f);
    private readonly SolidBrush _fillBrush = new(Color.Transparent), _textBrush = new(Color.Transparent);

    internal string? SelectedId { get; private set; }
    internal float Zoom { get; private set; } = 1;
    internal int LayoutRevision { get; private set; }
    internal event Action<string?>? PackageSelected;
    internal event Action<string>? PackageActivated;

    /// <summary>
    /// Replaces the control's DPI with LauncherFormsCompatibility.ScreenDpi; layout and paint use
    /// it as the scale DeviceDpi / 96.
    /// </summary>
    private new int DeviceDpi => LauncherFormsCompatibility.ScreenDpi;

    internal PackageDependencyGraphControl()
    {
        ResizeRedraw = TabStop = DoubleBuffered = true;
        AccessibleRole = AccessibleRole.Diagram;
        // Attaching the arrow cap to the route pen gives every drawn edge an arrow head at its
        // end.
        _routePen.CustomEndCap = _arrowCap;
        SetStyle(ControlStyles.Selectable, true);
    }

    /// <summary>
    /// Palette and language feed OnPaint and the descriptions, so hover and the accessible text are
    /// rebuilt in the new language.
    /// </summary>
    internal void SetAppearance(LauncherPalette palette, HubLocalization language)
    {
        _palette = palette; _language = language; BackColor = palette.Panel; ForeColor = palette.Primary;
        AccessibleName = language.Text("Package dependency graph");
        ClearHover();
        UpdateAccessibleDescription();
        Invalidate();
    }

    /// <summary>
    /// Keeps the selection only if the id is still a node, so a filtered-out package drops the
    /// selection without raising PackageSelected.
    /// </summary>
    internal void SetGraph(LauncherPackageGraph graph, string? selectedId, string emptyMessage = "No packages match the current type and search")
    {
        bool geometryChanged = _layout is null || !SameGeometry(Graph, graph);
        Graph = graph;
        _nodes = graph.Nodes.ToDictionary(node => node.Id, StringComparer.OrdinalIgnoreCase);
        // The lookup ignores case but stores the node's own id, so later == comparisons against
        // edge ends match.
        SelectedId = _nodes.TryGetValue(selectedId ?? "", out LauncherPackageNode? selected) ? selected.Id : null;
        _emptyMessage = emptyMessage;
        ClearHover();
        UpdateAccessibleDescription();
        // With unchanged geometry the old layout, zoom and offset are kept and only the highlights
        // are recomputed.
        if (geometryChanged)
        {
            LayoutNodes();
            if (_fitOnResize) Fit();
        }
        else UpdateHighlights();
        Invalidate();
    }

    /// <summary>
    /// Compares the two graphs by position: the same nodes in a different order count as a change.
    /// Only fields that affect box size, warning dots and route style are compared.
    /// </summary>
    private static bool SameGeometry(LauncherPackageGraph a, LauncherPackageGraph b)
    {
        if (a.Nodes.Count != b.Nodes.Count || a.Edges.Count != b.Edges.Count) return false;
        for (int index = 0; index < a.Nodes.Count; index++)
        {
            LauncherPackageNode x = a.Nodes[index], y = b.Nodes[index];
            if (x.Id != y.Id || x.Title != y.Title || x.InCycle != y.InCycle || x.Package is null != (y.Package is null) || x.Package?.IsRequired != y.Package?.IsRequired) return false;
        }
        for (int index = 0; index < a.Edges.Count; index++)
        {
            LauncherPackageEdge x = a.Edges[index], y = b.Edges[index];
            // Edges are compared on whether all their declarations are optional, not on the
            // declarations themselves.
            if (x.Source != y.Source || x.Target != y.Target || x.Unavailable != y.Unavailable || x.Declarations.All(d => d.Optional) != y.Declarations.All(d => d.Optional)) return false;
        }
        return true;
    }

    /// <summary>
    /// Measures every title with a Graphics from the control and hands the sizes to
    /// PackageGraphLayout.Build. Sizes are in scaled pixels, so a DPI change needs another layout.
    /// </summary>
    private void LayoutNodes()
    {
        using Graphics graphics = CreateGraphics();
        float scale = DeviceDpi / 96f;
        // "Ag" is measured to get a line height that covers ascenders and descenders.
        _titleHeight = MathF.Ceiling(graphics.MeasureString("Ag", _titleFont, int.MaxValue, _titleFormat).Height);
        // The badge is sized for the widest of both label texts, so it fits whichever language is
        // active.
        float requiredWidth = new[] { "Required", "必需" }.Max(text => graphics.MeasureString(text, _badgeFont, int.MaxValue, _titleFormat).Width);
        _requiredBadgeSize = new SizeF(MathF.Ceiling(requiredWidth) + 30 * scale, MathF.Ceiling(graphics.MeasureString("Ag", _badgeFont, int.MaxValue, _titleFormat).Height) + 6 * scale);
        var nodeSizes = new Dictionary<string, SizeF>(StringComparer.OrdinalIgnoreCase);
        foreach (LauncherPackageNode node in Graph.Nodes)
        {
            SizeF titleSize = graphics.MeasureString(node.Title, _titleFont, int.MaxValue, _titleFormat);
            // Missing or cycle nodes get extra padding for the warning dot OnPaint draws near the
            // right edge. For example, a title 80 wide at scale 1.5 gives a width of 80 + 24 * 1.5
            // = 116, or 80 + 60 = 140 with the dot.
            float width = MathF.Ceiling(titleSize.Width) + (node.Package is null || node.InCycle ? 40 : 24) * scale;
            float height = MathF.Ceiling(titleSize.Height) + 16 * scale;
            // Required nodes are made at least as wide as the badge plus margin and taller by the
            // badge height plus a gap.
            if (node.Package?.IsRequired == true)
            {
                width = Math.Max(width, _requiredBadgeSize.Width + 20 * scale);
                height += _requiredBadgeSize.Height + 5 * scale;
            }
            nodeSizes.Add(node.Id, new SizeF(width, height));
        }
        PackageGraphLayout measured = PackageGraphLayout.Build(Graph, nodeSizes, scale);
        // The new layout is fully built before the old one is disposed and replaced.
        _layout?.Dispose();
        _layout = measured;
        _bounds = measured.Nodes;
        _contentSize = measured.ContentSize;
        _edgeKinds = new byte[Graph.Edges.Count];
        // The revision count lets outside code tell that node positions have changed.
        LayoutRevision++;
        UpdateHighlights();
    }

    /// <summary>
    /// A node that is both source and target of an edge (a self-loop) ends up marked as kind 2.
    /// </summary>
    private void UpdateHighlights()
    {
        _dependencies.Clear(); _dependents.Clear(); Array.Clear(_edgeKinds);
        string? focus = SelectedId ?? _hovered;
        // Bounded by _edgeKinds.Length as well, since that array only takes the edge count at the
        // last layout.
        for (int index = 0; index < Graph.Edges.Count && index < _edgeKinds.Length; index++)
        {
            LauncherPackageEdge edge = Graph.Edges[index];
            if (edge.Source == focus) { _edgeKinds[index] = 1; _dependencies.Add(edge.Target); }
            if (edge.Target == focus) { _edgeKinds[index] = 2; _dependents.Add(edge.Source); }
        }
        // A hovered edge is highlighted only when no node has focus.
        if (focus is null && _hoveredRoute is not null) _edgeKinds[_hoveredRoute.Edge] = 1;
    }

    /// <summary>
    /// Unknown ids are ignored; otherwise PackageSelected is raised with the node's own id.
    /// </summary>
    internal void SelectPackage(string id)
    {
        if (!_nodes.TryGetValue(id, out LauncherPackageNode? node)) return;
        SelectedId = node.Id;
        ClearHover();
        UpdateAccessibleDescription();
        Invalidate();
        PackageSelected?.Invoke(SelectedId);
    }

    internal void ClearSelection()
    {
        SelectedId = null;
        ClearHover();
        UpdateAccessibleDescription();
        Invalidate();
        PackageSelected?.Invoke(null);
    }

    /// <summary>
    /// Resetting hover also recomputes highlights, because the focus may have fallen back from a
    /// hovered node.
    /// </summary>
    private void ClearHover()
    {
        _hovered = null;
        _hoveredRoute = null;
        _tooltip.SetToolTip(this, null);
        Cursor = Cursors.Default;
        UpdateHighlights();
    }

    private void UpdateAccessibleDescription() =>
        AccessibleDescription = _nodes.TryGetValue(SelectedId ?? "", out LauncherPackageNode? node) ? Describe(node) : null;

    /// <summary>
    /// Example: a 820x620 client with 1600x600 content gives zoom min(800/1600, 600/600) = 0.5,
    /// inside the [0.12, 1.3] clamp. The offset is ((820-800)/2, (620-300)/2) = (10, 160), which
    /// centres the content.
    /// </summary>
    internal void Fit()
    {
        _fitOnResize = true;
        Zoom = _contentSize.IsEmpty ? 1 : Math.Clamp(Math.Min((Math.Max(1, ClientSize.Width - 20)) / _contentSize.Width, (Math.Max(1, ClientSize.Height - 20)) / _contentSize.Height), .12f, 1.3f);
        _offset = new PointF((ClientSize.Width - _contentSize.Width * Zoom) / 2, (ClientSize.Height - _contentSize.Height * Zoom) / 2);
        // If the content still overflows at the clamped zoom, the selected node is centred
        // instead, so it stays in view.
        if (SelectedId is not null && _bounds!.TryGetValue(SelectedId, out RectangleF selected) && (_contentSize.Width * Zoom > ClientSize.Width || _contentSize.Height * Zoom > ClientSize.Height))
            _offset = new PointF(ClientSize.Width / 2f - (selected.Left + selected.Width / 2) * Zoom, ClientSize.Height / 2f - (selected.Top + selected.Height / 2) * Zoom);
        Invalidate();
    }

    /// <summary>
    /// Zooms about the centre of the client area.
    /// </summary>
    internal void ZoomBy(float factor) => ZoomAt(factor, new Point(ClientSize.Width / 2, ClientSize.Height / 2));

    internal PackageGraphViewState CaptureView() =>
        new(Zoom, _offset, _fitOnResize, ClientSize, SelectedId, Graph);

    /// <summary>
    /// Falls back to Fit when the graph geometry differs, or when fit mode was on and the viewport
    /// size changed. Otherwise the offset moves by half the size change, keeping the same world
    /// point centred: going from 800 to 1000 wide adds 100 to X.
    /// </summary>
    internal void RestoreView(PackageGraphViewState state)
    {
        SelectedId = _nodes.ContainsKey(state.SelectedId ?? "") ? state.SelectedId : null;
        ClearHover();
        UpdateAccessibleDescription();
        if (!SameGeometry(Graph, state.Graph) || (state.FitOnResize && state.Viewport != ClientSize)) { Fit(); return; }
        Zoom = state.Zoom;
        _offset = new PointF(state.Offset.X + (ClientSize.Width - state.Viewport.Width) / 2f, state.Offset.Y + (ClientSize.Height - state.Viewport.Height) / 2f);
        _fitOnResize = state.FitOnResize;
        Invalidate();
    }

    /// <summary>
    /// Keeps the world point under the anchor fixed. Example: anchor x 400, offset 100, zoom 1 to 2
    /// gives offset 400 - 300 * 2 = -200, and world x 300 is still drawn at -200 + 600 = 400.
    /// Manual zoom may reach 2.5, above Fit's 1.3 limit.
    /// </summary>
    private void ZoomAt(float factor, Point anchor)
    {
        float next = Math.Clamp(Zoom * factor, .12f, 2.5f);
        _offset = new PointF(anchor.X - (anchor.X - _offset.X) * next / Zoom, anchor.Y - (anchor.Y - _offset.Y) * next / Zoom);
        Zoom = next; _fitOnResize = false; Invalidate();
    }

    private PointF World(Point point) => new((point.X - _offset.X) / Zoom, (point.Y - _offset.Y) / Zoom);

    /// <summary>
    /// Returns the first rectangle that contains the point, in dictionary enumeration order.
    /// </summary>
    private string? Hit(Point point)
    {
        PointF world = World(point);
        foreach ((string id, RectangleF bounds) in _bounds!) if (bounds.Contains(world)) return id;
        return null;
    }

    /// <summary>
    /// Dividing by Zoom gives a tolerance of about 8 screen pixels at any zoom. The inflated bounds
    /// check rejects distant routes before the costlier outline test.
    /// </summary>
    private PackageGraphEdgeRoute? HitRoute(Point point)
    {
        if (_layout is null) return null;
        PointF world = World(point);
        _hitPen.Width = 8 / Zoom;
        foreach (PackageGraphEdgeRoute route in _layout.Routes)
            if (RectangleF.Inflate(route.Bounds, 4 / Zoom, 4 / Zoom).Contains(world) && route.Path.IsOutlineVisible(world, _hitPen)) return route;
        return null;
    }

    /// <summary>
    /// Builds the multi-line text used for both the node tooltip and the accessible description of
    /// the selection.
    /// </summary>
    private string Describe(LauncherPackageNode node)
    {
        var lines = new List<string> { node.Title, node.Id };
        if (node.Package is not null)
        {
            lines.Add(_language.Text("Version {0}", node.Package.Version));
            lines.Add(_language.Text("Distribution: {0}", _language.Text(node.Package.DistributionLabel)));
        }
        if (node.Package?.IsRequired == true)
        {
            if (node.Package.Required) lines.Add(_language.Text("Declared as required by this engine"));
            // Leaves the node itself out of its RequiredBy list and shows titles where the id is a
            // known node, or the raw id otherwise.
            string[] requiredBy = node.Package.RequiredBy.Where(id => !string.Equals(node.Id, id, StringComparison.OrdinalIgnoreCase))
                .Select(id => _nodes.TryGetValue(id, out LauncherPackageNode? source) ? source.Title : id).ToArray();
            if (requiredBy.Length > 0) lines.Add(_language.Text("Required by: {0}", string.Join(", ", requiredBy)));
        }
        if (node.Package is null) lines.Add(_language.Text("Missing package"));
        if (node.InCycle) lines.Add(_language.Text("Assembly dependency cycle"));
        foreach (LauncherPackageEdge edge in Graph.Edges) if (edge.Source == node.Id) DescribeEdge(lines, edge);
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Adds one line per declaration; it indexes _nodes by both ends, so each endpoint has to be a
    /// node of the current graph.
    /// </summary>
    private void DescribeEdge(List<string> lines, LauncherPackageEdge edge)
    {
        foreach (LauncherPackageDependency declaration in edge.Declarations)
            lines.Add($"{_nodes[edge.Source].Title} → {_nodes[edge.Target].Title} [{_language.Text(declaration.Source)} → {_language.Text(declaration.Target)}]{(declaration.Optional ? " · " + _language.Text("Optional") : "")}{(edge.Unavailable ? " · " + _language.Text("Unavailable dependency") : "")}");
    }

    protected override void OnResize(EventArgs e) { base.OnResize(e); if (_fitOnResize) Fit(); }
    /// <summary>
    /// A DPI change rescales the measured sizes, so the hover is cleared and the layout rebuilt
    /// before the view is refitted or repainted.
    /// </summary>
    protected override void OnDpiChangedAfterParent(EventArgs e) { base.OnDpiChangedAfterParent(e); ClearHover(); LayoutNodes(); if (_fitOnResize) Fit(); else Invalidate(); }
    /// <summary>
    /// One wheel notch (Delta 120) zooms by 1.15; Delta -240 gives 1.15^-2, about 0.756.
    /// </summary>
    protected override void OnMouseWheel(MouseEventArgs e) { base.OnMouseWheel(e); ZoomAt(MathF.Pow(1.15f, e.Delta / 120f), e.Location); }
    /// <summary>
    /// Left or middle press starts a possible pan and captures the mouse. A fresh single click
    /// clears the double-click flag, so later clicks can select again.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button is not (MouseButtons.Left or MouseButtons.Middle)) return;
        if (e.Clicks == 1) _doubleClick = false;
        Focus(); _mouseDown = e.Location; _panStart = _offset; _dragging = false; Capture = true;
    }
    /// <summary>
    /// While captured, movement becomes a pan only after more than 4 pixels of summed x and y
    /// travel, so small jitter still counts as a click.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (Capture)
        {
            int dx = e.X - _mouseDown.X, dy = e.Y - _mouseDown.Y;
            if (Math.Abs(dx) + Math.Abs(dy) > 4) _dragging = true;
            if (_dragging) { _offset = new PointF(_panStart.X + dx, _panStart.Y + dy); _fitOnResize = false; Cursor = Cursors.SizeAll; Invalidate(); }
            return;
        }
        string? hit = Hit(e.Location);
        // Routes are hit-tested only when no node is under the pointer, so nodes take precedence.
        PackageGraphEdgeRoute? route = hit is null ? HitRoute(e.Location) : null;
        Cursor = hit is null ? Cursors.Default : Cursors.Hand;
        // An unchanged hover target skips rebuilding the tooltip and highlights.
        if (_hovered == hit && _hoveredRoute == route) return;
        _hovered = hit; _hoveredRoute = route;
        string? tooltip = hit is null ? null : Describe(_nodes[hit]);
        if (route is not null)
        {
            var detail = new List<string>();
            DescribeEdge(detail, Graph.Edges[route.Edge]);
            tooltip = string.Join(Environment.NewLine, detail);
        }
        _tooltip.SetToolTip(this, tooltip);
        UpdateHighlights();
        Invalidate();
    }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); ClearHover(); Invalidate(); }
    /// <summary>
    /// A left click without drag selects the node under the pointer or clears the selection. The
    /// mouse-up that follows a double-click is skipped because OnMouseDoubleClick sets _doubleClick
    /// first, and a middle click never changes the selection.
    /// </summary>
    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (!Capture) return;
        Capture = false; Cursor = Cursors.Default;
        if (!_dragging && !_doubleClick && e.Button == MouseButtons.Left)
        {
            string? hit = Hit(e.Location);
            if (hit is not null) SelectPackage(hit);
            else ClearSelection();
        }
    }
    /// <summary>
    /// Only a double-click on a node raises PackageActivated and blocks the selection change on the
    /// following mouse-up.
    /// </summary>
    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        if (e.Button != MouseButtons.Left) return;
        string? hit = Hit(e.Location);
        if (hit is not null) { _doubleClick = true; PackageActivated?.Invoke(hit); }
    }
    /// <summary>
    /// Claims Escape and the arrow keys so they reach OnKeyDown instead of being used for dialog
    /// navigation.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) => keyData is Keys.Escape or Keys.Left or Keys.Right or Keys.Up or Keys.Down || base.IsInputKey(keyData);
    /// <summary>
    /// Arrows move the view by 40 screen pixels and leave fit mode. Unlisted keys return before the
    /// event is marked handled.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        switch (e.KeyCode)
        {
            case Keys.Home: Fit(); break;
            case Keys.Add or Keys.Oemplus: ZoomBy(1.2f); break;
            case Keys.Subtract or Keys.OemMinus: ZoomBy(1 / 1.2f); break;
            case Keys.Left: _offset.X += 40; _fitOnResize = false; break;
            case Keys.Right: _offset.X -= 40; _fitOnResize = false; break;
            case Keys.Up: _offset.Y += 40; _fitOnResize = false; break;
            case Keys.Down: _offset.Y -= 40; _fitOnResize = false; break;
            case Keys.Enter: if (SelectedId is not null) PackageActivated?.Invoke(SelectedId); break;
            case Keys.Escape: ClearSelection(); break;
            default: return;
        }
        e.Handled = e.SuppressKeyPress = true; Invalidate();
    }

    /// <summary>
    /// Releases the GDI+ objects this control created and the current layout.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _layout?.Dispose();
            _layout = null;
            _tooltip.Dispose();
            _titleFont.Dispose();
            _badgeFont.Dispose();
            _titleFormat.Dispose();
            _routePen.Dispose();
            _haloPen.Dispose();
            _hitPen.Dispose();
            _outlinePen.Dispose();
            _fillBrush.Dispose();
            _textBrush.Dispose();
            _arrowCap.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Shows the empty message when there are no nodes or no layout. Otherwise it draws in world
    /// coordinates after translating by the offset and scaling by Zoom, and skips routes and nodes
    /// outside the visible world rectangle.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (Graph.Nodes.Count == 0 || _layout is null) { TextRenderer.DrawText(e.Graphics, _language.Text(_emptyMessage), Font, ClientRectangle, ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine); return; }
        Graphics graphics = e.Graphics;
        GraphicsState state = graphics.Save();
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.SetClip(ClientRectangle);
        graphics.TranslateTransform(_offset.X, _offset.Y);
        graphics.ScaleTransform(Zoom, Zoom);
        PointF origin = World(Point.Empty);
        var visible = new RectangleF(origin, new SizeF(ClientSize.Width / Zoom, ClientSize.Height / Zoom));
        string? focus = SelectedId ?? _hovered;
        // Deeper accent colours are used when the panel brightness is above 0.5, lighter ones
        // otherwise.
        bool dark = _palette!.Panel.GetBrightness() > .5f;
        Color dependencyColor = dark ? Color.FromArgb(23, 95, 175) : Color.FromArgb(109, 187, 255);
        Color dependentColor = dark ? Color.FromArgb(151, 79, 17) : Color.FromArgb(245, 185, 106);
        // A panel-coloured halo is drawn under each route to separate crossing lines. Widths are
        // divided by Zoom so they stay constant on screen.
        void drawRoute(PackageGraphEdgeRoute route)
        {
            if (!RectangleF.Inflate(route.Bounds, 8 / Zoom, 8 / Zoom).IntersectsWith(visible)) return;
            LauncherPackageEdge edge = Graph.Edges[route.Edge];
            byte kind = _edgeKinds[route.Edge];
            _routePen.Color = kind switch { 1 => dependencyColor, 2 => dependentColor, _ => Color.FromArgb(focus is null ? 140 : 55, _palette.Secondary) };
            _routePen.Width = (kind == 0 ? 1f : 2.6f) / Zoom; _routePen.DashStyle = route.Optional ? DashStyle.Dash : DashStyle.Solid;
            _haloPen.Color = _palette.Panel; _haloPen.Width = _routePen.Width + (kind == 0 ? 1 : 3) / Zoom;
            graphics.DrawPath(_haloPen, route.Path); graphics.DrawPath(_routePen, route.Path);
            // Unavailable dependencies get a warning dot just before the target end of the route.
            if (edge.Unavailable) { _fillBrush.Color = _palette.Warning; graphics.FillEllipse(_fillBrush, route.Target.X - 12 / Zoom, route.Target.Y - 2.5f / Zoom, 5 / Zoom, 5 / Zoom); }
        }
        // Plain routes are drawn first so highlighted routes sit on top of them.
        foreach (PackageGraphEdgeRoute route in _layout.Routes) if (_edgeKinds[route.Edge] == 0) drawRoute(route);
        foreach (PackageGraphEdgeRoute route in _layout.Routes) if (_edgeKinds[route.Edge] != 0) drawRoute(route);
        float scale = DeviceDpi / 96f;
        graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        foreach (LauncherPackageNode node in Graph.Nodes)
        {
            RectangleF bounds = _bounds![node.Id];
            if (!bounds.IntersectsWith(visible)) continue;
            LauncherPackageInfo? package = node.Package;
            bool selected = node.Id == focus, dependency = _dependencies.Contains(node.Id), dependent = _dependents.Contains(node.Id), required = package?.IsRequired == true;
            // Non-required nodes in focus or linked to it get a translucent accent tint over the
            // base fill.
            _fillBrush.Color = selected ? _palette.Field : _palette.Raised; graphics.FillRectangle(_fillBrush, bounds);
            Color accent = selected ? _palette.Primary : dependency ? dependencyColor : dependentColor;
            if (!required && (selected || dependency || dependent)) { _fillBrush.Color = Color.FromArgb(selected ? 30 : 18, accent); graphics.FillRectangle(_fillBrush, bounds); }
            _outlinePen.Color = required || selected ? _palette.Primary : dependency || dependent ? accent : _palette.Border;
            _outlinePen.Width = (required ? (selected ? 3.2f : 2.6f) : (selected ? 2.4f : dependency || dependent ? 1.6f : 1f)) / Zoom;
            graphics.DrawRectangle(_outlinePen, bounds.X, bounds.Y, bounds.Width, bounds.Height);
            // A node that is both a dependency and a dependent gets its right edge redrawn in the
            // dependent colour, showing both links.
            if (!required && !selected && dependency && dependent) { _outlinePen.Color = dependentColor; graphics.DrawLine(_outlinePen, bounds.Right, bounds.Top, bounds.Right, bounds.Bottom); }
            if (package is null || node.InCycle)
            {
                _fillBrush.Color = _palette.Warning;
                graphics.FillEllipse(_fillBrush, bounds.Right - 12 * scale, bounds.Top + 14 * scale, 5 * scale, 5 * scale);
            }
            // Once something has focus, unrelated and non-required titles are dimmed to the
            // secondary colour.
            _textBrush.Color = focus is null || selected || dependency || dependent || required ? _palette.Primary : _palette.Secondary;
            graphics.DrawString(node.Title, _titleFont, _textBrush, new PointF(bounds.X + 12 * scale, bounds.Y + 8 * scale), _titleFormat);
            if (required) DrawRequiredBadge(graphics, bounds, scale);
        }
        // The focus rectangle is drawn after restoring the state, so it is in screen pixels, not
        // world units.
        graphics.Restore(state);
        if (Focused) ControlPaint.DrawFocusRectangle(graphics, Rectangle.Inflate(ClientRectangle, -2, -2), ForeColor, BackColor);
    }

    /// <summary>
    /// Draws the badge in the space LayoutNodes reserved at the bottom-left of the box, with a lock
    /// glyph before the label.
    /// </summary>
    private void DrawRequiredBadge(Graphics graphics, RectangleF bounds, float scale)
    {
        float left = bounds.Left + 10 * scale, top = bounds.Bottom - _requiredBadgeSize.Height - 8 * scale;
        _outlinePen.Color = _palette!.Primary; _outlinePen.Width = 1 / Zoom;
        graphics.DrawRectangle(_outlinePen, left, top, _requiredBadgeSize.Width, _requiredBadgeSize.Height);
        PackageBrowserDrawing.Lock(graphics, _outlinePen, left + 6 * scale, top + (_requiredBadgeSize.Height - 13 * scale) / 2f, scale);
        _textBrush.Color = _palette.Primary;
        graphics.DrawString(_language.Text("Required"), _badgeFont, _textBrush, new PointF(left + 23 * scale, top + 3 * scale), _titleFormat);
    }
}
