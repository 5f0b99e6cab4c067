/*
 * A WinForms control that draws one package's neighbourhood: the root package, the targets of its
 * outgoing edges in a left "Dependencies" column, and the sources of its incoming edges in a right
 * "Used by" column, joined by Bezier links. SetRoot loads both lists from the index and calls
 * Reflow. Reflow computes DPI-scaled rectangles and scroll ranges, then BuildGeometry turns the
 * current scroll offsets into node boxes and link paths. OnPaint, hit testing and hover all read
 * those boxes and paths. Scrolling rebuilds only the geometry, while resizing or a DPI change
 * redoes the whole layout. Mouse and keyboard input drive SelectPackage, and a double-click or
 * Enter raises PackageActivated.
 */
using System.Drawing.Drawing2D;

namespace MelreTra.Launcher;

using Color = System.Drawing.Color;

internal sealed class PackageDependencyDiagramControl : Control
{
    /// <summary>
    /// Each scroll bar's Value is a pixel offset into its column's stacked node content.
    /// </summary>
    private readonly VScrollBar _dependencyScroll = new();
    private readonly VScrollBar _dependentScroll = new();
    private readonly ToolTip _tooltip = new() {AutoPopDelay = 20000};
    private readonly Font _nodeFont = new("Segoe UI", 10.5F);
    private readonly Font _rootFont = new("Segoe UI", 11F, FontStyle.Bold);
    private readonly Font _headingFont = new("Segoe UI", 10F, FontStyle.Bold);
    /// <summary>
    /// Shared by every stroke; OnPaint and DrawNode set colour, width and dash style before each
    /// use.
    /// </summary>
    private readonly Pen _pen = new(Color.Gray);
    /// <summary>
    /// Used only as a wide stroke for hit-testing link outlines in OnMouseMove, never for drawing.
    /// </summary>
    private readonly Pen _hitPen = new(Color.Gray);
    private readonly SolidBrush _brush = new(Color.Gray);
    private readonly StringFormat _textFormat = new() {
        FormatFlags = StringFormatFlags.NoWrap,
        Trimming = StringTrimming.EllipsisCharacter,
        LineAlignment = StringAlignment.Center
    };
    /// <summary>
    /// Holds links only for boxes that overlap the body area; each owns a GraphicsPath that
    /// DisposeLinks must release before the list is rebuilt.
    /// </summary>
    private readonly List<PackageDiagramLink> _links = [];
    private LauncherPalette _palette = LauncherPalette.From(new LauncherPersonalization());
    private HubLocalization _language = new("system", null);
    private PackageDiagramNode[] _dependencies = [];
    private PackageDiagramNode[] _dependents = [];
    /// <summary>
    /// Parallel to _dependencies by index, as _dependentBoxes is to _dependents; both are rebuilt
    /// by BuildGeometry.
    /// </summary>
    private Rectangle[] _dependencyBoxes = [];
    private Rectangle[] _dependentBoxes = [];
    private Rectangle _body;
    private Rectangle _rootBox;
    private Rectangle _leftColumn;
    private Rectangle _rightColumn;
    private Rectangle _leftHeading;
    private Rectangle _rightHeading;
    private int _rowHeight;
    private int _nodeHeight;
    /// <summary>
    /// Set while layout or data changes assign scroll values, so ValueChanged does not rebuild
    /// geometry from half-updated state.
    /// </summary>
    private bool _layingOut;
    /// <summary>
    /// Set when a double-click hits a node so the following mouse-up does not also select; cleared
    /// on the next single press.
    /// </summary>
    private bool _doubleClick;
    /// <summary>
    /// True when the control is too narrow for three columns, so the root sits above both lists
    /// instead of between them.
    /// </summary>
    private bool _stackedRoot;
    /// <summary>
    /// Identifies the node or link under the mouse, so the tooltip is only rebuilt when the hovered
    /// item changes.
    /// </summary>
    private string? _hoverKey;

    internal PackageDependencyIndex? Index { get; private set; }
    internal string? RootId { get; private set; }
    internal string? SelectedId { get; private set; }
    internal IReadOnlyList<PackageDiagramNode> Dependencies => _dependencies;
    internal IReadOnlyList<PackageDiagramNode> Dependents => _dependents;
    internal IReadOnlyList<Rectangle> DependencyBoxes => _dependencyBoxes;
    internal IReadOnlyList<Rectangle> DependentBoxes => _dependentBoxes;
    internal IReadOnlyList<PackageDiagramLink> Links => _links;
    internal Rectangle RootBox => _rootBox;
    /// <summary>
    /// Incremented whenever the loaded data changes; GeometryRevision is incremented each time
    /// boxes and links are rebuilt.
    /// </summary>
    internal int Revision { get; private set; }
    internal int GeometryRevision { get; private set; }
    internal event Action<string?>? PackageSelected;
    internal event Action<string>? PackageActivated;

    /// <summary>
    /// Hides the control's own DeviceDpi so every scale factor below comes from the screen DPI.
    /// </summary>
    private new int DeviceDpi => LauncherFormsCompatibility.ScreenDpi;

    internal PackageDependencyDiagramControl()
    {
        ResizeRedraw = TabStop = DoubleBuffered = true;
        AccessibleRole = AccessibleRole.Diagram;
        Controls.AddRange([_dependencyScroll, _dependentScroll]);
        _dependencyScroll.ValueChanged += (_, _) => ScrollChanged();
        _dependentScroll.ValueChanged += (_, _) => ScrollChanged();
    }

    internal void SetAppearance(LauncherPalette palette, HubLocalization language)
    {
        _palette = palette;
        _language = language;
        BackColor = palette.Panel;
        ForeColor = palette.Primary;
        AccessibleName = language.Text("Package dependencies");
        _dependencyScroll.AccessibleName = language.Text("Dependencies");
        _dependentScroll.AccessibleName = language.Text("Used by");
        ClearHover();
        Invalidate();
    }

    internal void SetRoot(PackageDependencyIndex index, string root)
    {
        // Replaces the argument with the Id stored on the index's node, so RootId compares against
        // the same string the node entries carry.
        root = index.Nodes[root].Id;
        // The same index instance and root is a no-op, which keeps the current selection and
        // scroll positions.
        if (ReferenceEquals(Index, index) && RootId == root)
            return;
        Index = index;
        RootId = SelectedId = root;
        // Outgoing edges contribute their Target and incoming edges their Source, so each column
        // shows the package at the far end of the edge; the last argument marks the node as
        // incoming.
        _dependencies = [.. index.Adjacent(root, false).Select(edge => new PackageDiagramNode(edge.Target, edge, false))];
        _dependents = [.. index.Adjacent(root, true).Select(edge => new PackageDiagramNode(edge.Source, edge, true))];
        // Resetting both scroll bars under the guard skips ScrollChanged, which would otherwise
        // build boxes against the old layout; Reflow rebuilds everything right after.
        _layingOut = true;
        try
        {
            _dependencyScroll.Value = _dependentScroll.Value = 0;
        }
        finally
        {
            _layingOut = false;
        }
        Revision++;
        Reflow();
    }

    internal void ClearData()
    {
        // With nothing loaded there is nothing to clear, and Revision is left unchanged.
        if (Index is null)
            return;
        Index = null;
        RootId = SelectedId = null;
        _dependencies = _dependents = [];
        _dependencyBoxes = _dependentBoxes = [];
        DisposeLinks();
        // Reflow is not called here, so the scroll bars are hidden directly.
        _dependencyScroll.Visible = _dependentScroll.Visible = false;
        Revision++;
        ClearHover();
        Invalidate();
    }

    internal void FocusRoot() => Focus();

    /// <summary>
    /// Accepts null to clear the selection, and raises PackageSelected even when the id did not
    /// change.
    /// </summary>
    internal void SelectPackage(string? id)
    {
        SelectedId = id;
        ClearHover();
        Invalidate();
        PackageSelected?.Invoke(id);
    }

    private void Reflow()
    {
        // ConfigureScroll may clamp a scroll Value, which fires ValueChanged; the guard also stops
        // a nested Reflow.
        if (_layingOut)
            return;
        _layingOut = true;
        try
        {
            // At 144 DPI scale is 1.5 and unit is 12; node height is the taller font's "Ag" height
            // plus 21, and rows are one unit taller to leave a gap.
            float scale = DeviceDpi / 96F;
            int unit = (int)MathF.Ceiling(8F * scale);
            int headingHeight = TextRenderer.MeasureText("Ag", _headingFont).Height + unit * 2;
            _nodeHeight = Math.Max(TextRenderer.MeasureText("Ag", _rootFont).Height,
                TextRenderer.MeasureText("Ag", _nodeFont).Height) + (int)MathF.Ceiling(14F * scale);
            _rowHeight = _nodeHeight + unit;
            int width = Math.Max(1, ClientSize.Width - unit * 2);
            // For width 800 at 96 DPI: minGap = min(32, 80) = 32 and rootWidth = min(150, 266) =
            // 150, and the layout is not stacked because 800 is not below 700.
            int minGap = Math.Min((int)MathF.Ceiling(32F * scale), width / 10);
            int rootWidth = Math.Min((int)MathF.Ceiling(150F * scale), width / 3);
            _stackedRoot = width < 700F * scale;
            if (_stackedRoot)
            {
                // For width 600 at 96 DPI: minGap = min(40, 75) = 40, so each column is (600 - 40)
                // / 2 = 280 wide, and the root is centred above them at unit + 225.
                minGap = Math.Min((int)MathF.Ceiling(40F * scale), width / 8);
                int columnWidth = Math.Max(1, (width - minGap) / 2);
                _rootBox = new(unit + (width - rootWidth) / 2, unit, rootWidth, _nodeHeight);
                int top = _rootBox.Bottom + unit;
                _body = new(0, top + headingHeight, ClientSize.Width,
                    Math.Max(1, ClientSize.Height - top - headingHeight - unit));
                _leftColumn = new(unit, _body.Y, columnWidth, _body.Height);
                _rightColumn = new(unit + columnWidth + minGap, _body.Y, columnWidth, _body.Height);
                _leftHeading = new(_leftColumn.X, top, columnWidth, headingHeight);
                _rightHeading = new(_rightColumn.X, top, columnWidth, headingHeight);
            }
            else
            {
                _body = new(0, headingHeight, ClientSize.Width,
                    Math.Max(1, ClientSize.Height - headingHeight - unit));
                // For width 800 at 96 DPI: each column is (800 - 150 - 64) / 2 = 293 wide, and the
                // root is vertically centred in the body between the columns.
                int columnWidth = Math.Max(1, (width - rootWidth - minGap * 2) / 2);
                _leftColumn = new(unit, _body.Y, columnWidth, _body.Height);
                _rootBox = new(unit + columnWidth + minGap, _body.Y + Math.Max(0, (_body.Height - _nodeHeight) / 2),
                    rootWidth, _nodeHeight);
                _rightColumn = new(_rootBox.Right + minGap, _body.Y, columnWidth, _body.Height);
                _leftHeading = new(_leftColumn.X, 0, columnWidth, headingHeight);
                _rightHeading = new(_rightColumn.X, 0, columnWidth, headingHeight);
            }
            ConfigureScroll(_dependencyScroll, _leftColumn, _dependencies.Length, left: true);
            ConfigureScroll(_dependentScroll, _rightColumn, _dependents.Length, left: false);
            BuildGeometry();
        }
        finally
        {
            _layingOut = false;
        }
        ClearHover();
        Invalidate();
    }

    private void ConfigureScroll(VScrollBar scroll, Rectangle column, int count, bool left)
    {
        // The content is count rows minus the trailing gap; with nodeHeight 30 and rowHeight 38,
        // three nodes give 106. An empty list gives -8, which is clamped to 0.
        int contentHeight = Math.Max(0, count * _rowHeight - (_rowHeight - _nodeHeight));
        // The left bar sits on the column's left edge and the right bar on its right edge, on the
        // sides away from the root.
        scroll.SetBounds(left ? column.Left : column.Right - scroll.Width, column.Top,
            scroll.Width, column.Height);
        scroll.LargeChange = Math.Max(1, column.Height);
        scroll.SmallChange = Math.Max(1, _rowHeight);
        // With LargeChange equal to the column height, the largest reachable Value is Maximum -
        // LargeChange + 1, which is contentHeight - column.Height. This line clamps a stale offset
        // after the column grows.
        scroll.Maximum = Math.Max(0, contentHeight - 1);
        scroll.Value = Math.Min(scroll.Value, Math.Max(0, scroll.Maximum - scroll.LargeChange + 1));
        // The bar is shown only while data is loaded and the nodes overflow the column.
        scroll.Visible = Index is not null && contentHeight > column.Height;
    }

    private void ScrollChanged()
    {
        if (_layingOut)
            return;
        BuildGeometry();
        ClearHover();
        Invalidate();
    }

    private void BuildGeometry()
    {
        DisposeLinks();
        _dependencyBoxes = Boxes(_dependencies, _leftColumn, _dependencyScroll, left: true);
        _dependentBoxes = Boxes(_dependents, _rightColumn, _dependentScroll, left: false);
        GeometryRevision++;
    }

    private Rectangle[] Boxes(PackageDiagramNode[] nodes, Rectangle column, VScrollBar scroll, bool left)
    {
        float scale = DeviceDpi / 96F;
        // A visible scroll bar takes the bar width plus 4 px off the box. Left boxes are shifted
        // right past it, and right boxes are narrowed so they end before it.
        int inset = scroll.Visible ? scroll.Width + (int)MathF.Ceiling(4F * scale) : 0;
        int contentHeight = nodes.Length * _rowHeight - (_rowHeight - _nodeHeight);
        // Content shorter than the column is centred vertically; taller content starts at the top,
        // moved up by the scroll offset.
        int first = column.Top + Math.Max(0, (column.Height - contentHeight) / 2) - scroll.Value;
        var boxes = new Rectangle[nodes.Length];
        for (int i = 0; i < nodes.Length; i++)
        {
            var box = boxes[i] = new(column.Left + (left ? inset : 0), first + i * _rowHeight,
                Math.Max(1, column.Width - inset), _nodeHeight);
            // Boxes outside the body keep their rectangle for index alignment but get no link.
            if (box.Bottom <= _body.Top || box.Top >= _body.Bottom)
                continue;
            // In stacked layout, the links leave the root's bottom edge one fifth of the column
            // gap left and right of centre, so the two link sets do not overlap.
            float gap = (_rightColumn.Left - _leftColumn.Right) / 5F;
            // Dependency links run from the root to the box's right edge, and dependent links run
            // from the box's left edge to the root, so the arrow end always lies at the package
            // being depended on.
            var from = left
                ? _stackedRoot ? new PointF(_rootBox.Left + _rootBox.Width / 2F - gap, _rootBox.Bottom + 2F * scale)
                    : new(_rootBox.Left - 2F * scale, _rootBox.Top + _rootBox.Height / 2F)
                : new PointF(box.Left - 2F * scale, box.Top + box.Height / 2F);
            var to = left
                ? new PointF(box.Right + 2F * scale, box.Top + box.Height / 2F)
                : _stackedRoot
                    ? new PointF(_rootBox.Left + _rootBox.Width / 2F + gap, _rootBox.Bottom + 2F * scale)
                    : new PointF(_rootBox.Right + 2F * scale, _rootBox.Top + _rootBox.Height / 2F);
            float control = (from.X + to.X) / 2F;
            var path = new System.Drawing.Drawing2D.GraphicsPath();
            // Stacked links drop vertically and then turn horizontal into a left box, or leave a
            // right box horizontally and rise into the root. Side-by-side links are S curves with
            // both control points at the mid X.
            if (_stackedRoot)
                path.AddBezier(from,
                    new(left ? from.X : control, left ? to.Y : from.Y),
                    new(left ? control : to.X, left ? to.Y : from.Y),
                    to);
            else
                path.AddBezier(from, new(control, from.Y), new(control, to.Y), to);
            _links.Add(new(nodes[i], path, from, to));
        }
        return boxes;
    }

    private void DisposeLinks()
    {
        foreach (var link in _links)
            link.Path.Dispose();
        _links.Clear();
    }

    private void ClearHover()
    {
        _hoverKey = null;
        // Passing null removes the current tooltip text.
        _tooltip.SetToolTip(this, null);
        Cursor = Cursors.Default;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // Nothing is drawn until a root is set.
        if (Index is null || RootId is null)
            return;
        var graphics = e.Graphics;
        // The saved state restores the smoothing mode and clip changed below.
        var state = graphics.Save();
        float scale = DeviceDpi / 96F;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        _brush.Color = _palette.Secondary;
        graphics.DrawString($"{_language.Text("Dependencies")} ({_dependencies.Length})",
            _headingFont, _brush, _leftHeading, _textFormat);
        graphics.DrawString($"{_language.Text("Used by")} ({_dependents.Length})",
            _headingFont, _brush, _rightHeading, _textFormat);
        foreach (var link in _links)
        {
            var edge = link.Node.Edge!;
            // Selecting the root highlights every link; otherwise only the link of the selected
            // package is highlighted.
            bool focused = SelectedId == RootId || SelectedId == link.Node.PackageId;
            // Unavailable edges use the warning colour, and unhighlighted links are drawn at alpha
            // 120.
            _pen.Color = edge.Unavailable ? _palette.Warning
                : focused ? _palette.Secondary
                : Color.FromArgb(120, _palette.Secondary);
            _pen.Width = (focused ? 1.5F : 1F) * scale;
            // An edge is dashed when every declaration is optional; All also returns true for an
            // edge with no declarations.
            _pen.DashStyle = edge.Declarations.All(item => item.Optional) ? DashStyle.Dash : DashStyle.Solid;
            graphics.DrawPath(_pen, link.Path);
            // The dash is reset so the arrowhead strokes are solid.
            _pen.DashStyle = DashStyle.Solid;
            // Stacked incoming links end at the root's bottom edge, so their heads point up. All
            // other links end at a right edge and point left.
            if (_stackedRoot && link.Node.Incoming)
            {
                graphics.DrawLine(_pen, link.Target,
                    new(link.Target.X - 3F * scale, link.Target.Y + 5F * scale));
                graphics.DrawLine(_pen, link.Target,
                    new(link.Target.X + 3F * scale, link.Target.Y + 5F * scale));
            }
            else
            {
                graphics.DrawLine(_pen, link.Target,
                    new(link.Target.X + 5F * scale, link.Target.Y - 3F * scale));
                graphics.DrawLine(_pen, link.Target,
                    new(link.Target.X + 5F * scale, link.Target.Y + 3F * scale));
            }
        }
        // Nodes are clipped to the body so scrolled boxes do not draw over the headings. The root
        // is drawn after the clip is widened, so it sits on top of the links.
        graphics.SetClip(_body);
        DrawNodes(graphics, _dependencies, _dependencyBoxes);
        DrawNodes(graphics, _dependents, _dependentBoxes);
        if (_dependencies.Length == 0)
            DrawEmpty(graphics, _leftColumn);
        if (_dependents.Length == 0)
            DrawEmpty(graphics, _rightColumn);
        graphics.SetClip(ClientRectangle);
        DrawNode(graphics, RootId, _rootBox, null, true);
        graphics.Restore(state);
    }

    private void DrawEmpty(Graphics graphics, Rectangle column)
    {
        _brush.Color = _palette.Secondary;
        // _textFormat is shared, so the centred alignment is restored to Near for the labels drawn
        // after it.
        _textFormat.Alignment = StringAlignment.Center;
        graphics.DrawString(_language.Text("None"), _nodeFont, _brush, column, _textFormat);
        _textFormat.Alignment = StringAlignment.Near;
    }

    private void DrawNodes(Graphics graphics, PackageDiagramNode[] nodes, Rectangle[] boxes)
    {
        for (int i = 0; i < nodes.Length; i++)
        {
            if (boxes[i].Bottom <= _body.Top || boxes[i].Top >= _body.Bottom)
                continue;
            DrawNode(graphics, nodes[i].PackageId, boxes[i], nodes[i].Edge, false);
        }
    }

    private void DrawNode(Graphics graphics, string id, Rectangle box, LauncherPackageEdge? edge, bool root)
    {
        float scale = DeviceDpi / 96F;
        // Index is non-null here because OnPaint returns early without it.
        var node = Index!.Nodes[id];
        bool required = node.Package?.IsRequired == true;
        bool selected = SelectedId == id;
        _brush.Color = selected ? _palette.Field : _palette.Raised;
        graphics.FillRectangle(_brush, box);
        _pen.Color = required || selected || root ? _palette.Primary : _palette.Border;
        // Border widths are 2.4 for required packages, 1.6 for the root or the selection, and 1
        // otherwise, all times the DPI scale.
        _pen.Width = (required ? 2.4F : root || selected ? 1.6F : 1F) * scale;
        graphics.DrawRectangle(_pen, box);
        float margin = 7F * scale;
        // Required packages reserve 17 px before the text for the lock glyph drawn below.
        float lockSpace = required ? 17F * scale : 0F;
        var textBox = new RectangleF(box.Left + margin + lockSpace, box.Top,
            Math.Max(1F, box.Width - margin * 2F - lockSpace), box.Height);
        // Missing packages, packages in a cycle and targets of unavailable edges use the warning
        // colour.
        _brush.Color = node.Package is null || node.InCycle || edge?.Unavailable == true
            ? _palette.Warning : _palette.Primary;
        string label = node.Package is null ? $"{node.Title} · {_language.Text("Missing package")}" : node.Title;
        graphics.DrawString(label, root ? _rootFont : _nodeFont, _brush, textBox, _textFormat);
        if (required)
        {
            _pen.Color = _palette.Primary;
            PackageBrowserDrawing.Lock(graphics, _pen, box.Left + margin, box.Top + (box.Height - 13F * scale) / 2F, scale);
        }
    }

    private PackageDiagramNode? HitNode(Point point)
    {
        if (Index is null)
            return null;
        // The root is tested before the body check because in stacked layout it lies above the
        // body; the returned node has no edge.
        if (_rootBox.Contains(point))
            return new(RootId!, null, false);
        if (!_body.Contains(point))
            return null;
        // A box outside the body cannot match because the point was already checked against the
        // body.
        for (int i = 0; i < _dependencies.Length; i++)
            if (_dependencyBoxes[i].Contains(point))
                return _dependencies[i];
        for (int i = 0; i < _dependents.Length; i++)
            if (_dependentBoxes[i].Contains(point))
                return _dependents[i];
        return null;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var node = HitNode(e.Location);
        PackageDiagramLink? link = null;
        // Links are only tested when no node is hit; a 7 px stroke scaled by DPI makes the thin
        // curves easier to point at.
        if (node is null && ClientRectangle.Contains(e.Location))
        {
            _hitPen.Width = 7 * DeviceDpi / 96F;
            link = _links.FirstOrDefault(item => item.Path.IsOutlineVisible(e.Location, _hitPen));
        }
        // The key includes the Incoming flag, so the same package in both columns counts as two
        // different hover targets.
        string? key = node is not null ? $"node:{node.PackageId}:{node.Incoming}"
            : link is not null ? $"edge:{link.Node.PackageId}:{link.Node.Incoming}" : null;
        if (_hoverKey == key)
            return;
        _hoverKey = key;
        // Only nodes show the hand cursor, since links cannot be clicked.
        Cursor = node is null ? Cursors.Default : Cursors.Hand;
        string? text = null;
        if (node is not null)
        {
            var resolved = Index!.Nodes[node.PackageId];
            text = resolved.Title + Environment.NewLine + resolved.Id;
            if (resolved.Package is null)
                text += Environment.NewLine + _language.Text("Missing package");
            if (resolved.Package?.IsRequired == true)
                text += Environment.NewLine + _language.Text("Required package");
            if (resolved.InCycle)
                text += Environment.NewLine + _language.Text("Assembly dependency cycle");
            // The root node carries no edge, so its tooltip has no edge description.
            if (node.Edge is not null)
                text += Environment.NewLine + Index.Describe(node.Edge, _language);
        }
        else if (link is not null)
        {
            // Links are built only from column nodes, which always carry the edge they came from.
            text = Index!.Describe(link.Node.Edge!, _language);
        }
        _tooltip.SetToolTip(this, text);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        ClearHover();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button == MouseButtons.Left)
        {
            Focus();
            // Double-click is reserved for package activation; a single click is a selection.
            if (e.Clicks == 1)
                _doubleClick = false;
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // A press outside every node selects null, clearing the selection; the mouse-up that ends
        // a double-click on a node is skipped.
        if (e.Button == MouseButtons.Left && !_doubleClick)
            SelectPackage(HitNode(e.Location)?.PackageId);
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        if (e.Button != MouseButtons.Left)
            return;
        var node = HitNode(e.Location);
        if (node is not null)
        {
            // Marks the double-click so the mouse-up that follows does not reselect.
            _doubleClick = true;
            PackageActivated?.Invoke(node.PackageId);
        }
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // Wheel events left of the root scroll dependencies and those right of it scroll
        // dependents; in stacked layout, where the root sits above both columns, the columns
        // themselves decide. Between them, the dependent list is used when it can scroll.
        var scroll = e.X < (_stackedRoot ? _leftColumn.Right : _rootBox.Left) ? _dependencyScroll
            : e.X > (_stackedRoot ? _rightColumn.Left : _rootBox.Right) ? _dependentScroll
            : _dependentScroll.Visible ? _dependentScroll : _dependencyScroll;
        // Each 120-unit notch scrolls three rows, and wheel-up gives a positive Delta and so moves
        // toward the top. Integer division turns a partial delta below 120 into no movement; with
        // rowHeight 38, one notch moves 114 px.
        scroll.Value = Math.Clamp(scroll.Value - e.Delta / 120 * Math.Max(1, _rowHeight) * 3,
            0, Math.Max(0, scroll.Maximum - scroll.LargeChange + 1));
    }

    protected override bool IsInputKey(Keys keyData)
    {
        var key = keyData & Keys.KeyCode;
        // Arrow, Home and End are claimed as input keys so they reach OnKeyDown instead of moving
        // focus.
        return key is Keys.Up or Keys.Down or Keys.Left or Keys.Right or Keys.Home or Keys.End
            || base.IsInputKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode == Keys.Escape)
            SelectPackage(null);
        else if (e.KeyCode == Keys.Enter && SelectedId is not null)
            PackageActivated?.Invoke(SelectedId);
        else if (e.KeyCode is Keys.Left or Keys.Right or Keys.Up or Keys.Down or Keys.Home or Keys.End)
        {
            // When the root or nothing is selected, the dependency list is used and index is -1.
            bool dependents = _dependents.Any(node => node.PackageId == SelectedId);
            var list = dependents ? _dependents : _dependencies;
            var scroll = dependents ? _dependentScroll : _dependencyScroll;
            int index = Array.FindIndex(list, node => node.PackageId == SelectedId);
            if (e.KeyCode is Keys.Left or Keys.Right)
            {
                // Left from a dependent, or Right from a dependency, returns to the root. Any
                // other Left or Right jumps to the first node of that side, so Right from the root
                // selects the first dependent.
                if (e.KeyCode == Keys.Left && dependents || e.KeyCode == Keys.Right && !dependents && SelectedId != RootId)
                {
                    SelectPackage(RootId);
                }
                else
                {
                    dependents = e.KeyCode == Keys.Right;
                    var target = dependents ? _dependents : _dependencies;
                    if (target.Length > 0)
                        SelectPackage(target[0].PackageId);
                }
            }
            else if (list.Length > 0)
            {
                // From index -1, Up gives -2 and Down gives 0; the clamp maps both to the first
                // row.
                index = e.KeyCode switch {
                    Keys.Home => 0,
                    Keys.End => list.Length - 1,
                    Keys.Up => index - 1,
                    _ => index + 1
                };
                index = Math.Clamp(index, 0, list.Length - 1);
                SelectPackage(list[index].PackageId);
                // The row's position is measured from the top of the column content. The scroll
                // offset moves just enough to bring the row inside a body-height window.
                int top = index * _rowHeight;
                int bottom = top + _nodeHeight;
                scroll.Value = Math.Clamp(
                    top < scroll.Value ? top : bottom > scroll.Value + _body.Height
                        ? bottom - _body.Height : scroll.Value,
                    0, Math.Max(0, scroll.Maximum - scroll.LargeChange + 1));
            }
        }
        else
            return;
        // Only handled keys reach this line; the return above lets other keys pass through.
        e.Handled = e.SuppressKeyPress = true;
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Layout depends on client size, so every resize recomputes it.
        Reflow();
    }

    protected override void OnDpiChangedAfterParent(EventArgs e)
    {
        base.OnDpiChangedAfterParent(e);
        // Fonts are measured and sizes scaled by DPI, so a DPI change needs a full layout.
        Reflow();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Link paths are released first, since each one owns a GraphicsPath.
            DisposeLinks();
            _tooltip.Dispose();
            _nodeFont.Dispose();
            _rootFont.Dispose();
            _headingFont.Dispose();
            _pen.Dispose();
            _hitPen.Dispose();
            _brush.Dispose();
            _textFormat.Dispose();
        }
        base.Dispose(disposing);
    }
}
