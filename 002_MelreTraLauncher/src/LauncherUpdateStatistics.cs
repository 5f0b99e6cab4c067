/*
 * Renders update change counts as a summary control: a stacked colored bar above three equal
 * columns, each with a glyph, a localized label and a count. SetChanges tallies the changes per
 * kind. SetPresentation supplies the colors and the localizer. Both rebuild the accessible name
 * and invalidate, so OnPaint redraws from the current counts and palette. All sizes pass through
 * Scale, so the layout follows screen DPI.
 */
using System.Drawing.Drawing2D;

namespace MelreTra.Launcher;

using Color = System.Drawing.Color;

internal sealed class LauncherUpdateStatistics : Control
{
    /// <summary>
    /// This order fixes the bar segments left to right and the column order. _counts is indexed by
    /// each kind's integer value, so those values must lie in 0..2.
    /// </summary>
    private static readonly LauncherUpdateChangeKind[] Kinds =
    [
        LauncherUpdateChangeKind.Added,
        LauncherUpdateChangeKind.Modified,
        LauncherUpdateChangeKind.Deleted
    ];

    private readonly int[] _counts = new int[3];

    private LauncherPalette _palette = LauncherPalette.From(new());

    /// <summary>
    /// Identity default: until SetPresentation runs, labels show the raw enum names.
    /// </summary>
    private Func<string, string> _localize = key => key;

    /// <summary>
    /// Hides the control's own DeviceDpi, so scaling uses the screen DPI instead.
    /// </summary>
    private new int DeviceDpi => LauncherFormsCompatibility.ScreenDpi;

    internal LauncherUpdateStatistics()
    {
        SetStyle(
            ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw
            | ControlStyles.UserPaint,
            true);

        TabStop = false;
    }

    internal void SetChanges(
        IReadOnlyList<LauncherUpdateChange> changes)
    {
        // Counts are rebuilt from scratch on each call. An empty list leaves all three at zero.
        Array.Clear(_counts);
        foreach (var change in changes)
            _counts[(int)change.Kind]++;

        RefreshDescription();
        Invalidate();
    }

    internal void SetPresentation(
        LauncherPalette palette,
        Func<string, string> localize)
    {
        _palette = palette;
        _localize = localize;
        BackColor = palette.Panel;
        ForeColor = palette.Primary;
        RefreshDescription();
        Invalidate();
    }

    private void RefreshDescription()
        => AccessibleName = string.Join(
            " · ",
            Kinds.Select(kind =>
                $"{_localize(kind.ToString())} " +
                $"{_counts[(int)kind]:N0}"));

    /// <summary>
    /// Keeps the offered width but fixes the height, e.g. 66 at 96 DPI and 99 at 144 DPI.
    /// </summary>
    public override Size GetPreferredSize(Size proposedSize)
        => new(proposedSize.Width, Scale(66));

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var graphics = e.Graphics;
        var total = _counts.Sum();
        var barBounds = new Rectangle(
            0,
            Scale(2),
            ClientSize.Width,
            Scale(6));

        // The border-colored track shows through as an empty bar when there are no changes.
        using (var background = new SolidBrush(_palette.Border))
            graphics.FillRectangle(background, barBounds);

        var x = 0;
        foreach (var kind in Kinds)
        {
            var count = _counts[(int)kind];
            // Skipping empty kinds draws no zero-width slivers, and a zero total avoids dividing
            // by zero.
            if (total == 0 || count == 0)
                continue;

            // Each segment ends at the rounded cumulative share rather than its own share, so
            // rounding never piles up and the last segment ends exactly at the width. With width
            // 300 and counts 1, 2 and 1, the ends are 75, 225 and 300.
            var segmentEnd = (int)Math.Round(
                ClientSize.Width * Kinds
                    .TakeWhile(value => value != kind)
                    .Append(kind)
                    .Sum(value => _counts[(int)value])
                / (double)total);

            using var brush = new SolidBrush(StatusColor(kind));
            graphics.FillRectangle(
                brush,
                x,
                barBounds.Y,
                Math.Max(0, segmentEnd - x),
                barBounds.Height);

            x = segmentEnd;
        }

        for (var index = 0; index < Kinds.Length; index++)
        {
            var kind = Kinds[index];
            // Integer division splits the width into equal columns, e.g. 0–100, 100–200 and
            // 200–300 for a width of 300.
            var left = ClientSize.Width * index / Kinds.Length;
            var right = ClientSize.Width * (index + 1) / Kinds.Length;
            var icon = new Rectangle(
                left,
                Scale(19),
                Scale(18),
                Scale(18));

            graphics.SmoothingMode =
                SmoothingMode.AntiAlias;

            LauncherUpdateStatusGlyph.Draw(
                graphics,
                icon,
                kind,
                ForeColor,
                BackColor);

            TextRenderer.DrawText(
                graphics,
                _localize(kind.ToString()),
                Font,
                new Rectangle(
                    icon.Right + Scale(5),
                    icon.Y - Scale(1),
                    Math.Max(0, right - icon.Right - Scale(7)),
                    icon.Height + Scale(2)),
                ForeColor,
                TextFormatFlags.EndEllipsis
                | TextFormatFlags.VerticalCenter
                | TextFormatFlags.NoPrefix);

            TextRenderer.DrawText(
                graphics,
                _counts[(int)kind].ToString("N0"),
                Font,
                new Rectangle(
                    left,
                    Scale(40),
                    Math.Max(0, right - left - Scale(5)),
                    Font.Height + Scale(2)),
                ForeColor,
                TextFormatFlags.VerticalCenter
                | TextFormatFlags.NoPrefix);
        }
    }

    private Color StatusColor(
        LauncherUpdateChangeKind kind)
        => LauncherUpdateStatusGlyph.GetColor(
            kind,
            _palette.Panel);

    /// <summary>
    /// Rounds up so small sizes never shrink to zero, e.g. Scale(6) at 120 DPI gives 8.
    /// </summary>
    private int Scale(int value)
        => (int)Math.Ceiling(value * DeviceDpi / 96.0);
}
