using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace MelreTra.Launcher;

using Color = System.Drawing.Color;

/// <summary>Windows Forms members of .NET that .NET Framework and Mono lack.</summary>
internal static class LauncherFormsCompatibility
{
    /// <summary>The screen's DPI, for controls that scale by DeviceDpi, which Mono's controls lack.</summary>
    internal static int ScreenDpi { get; } = ReadScreenDpi();

    private static int ReadScreenDpi()
    {
        using var graphics = Graphics.FromHwnd(IntPtr.Zero);
        return (int)graphics.DpiX;
    }

    extension(TextBox box)
    {
        /// <summary>
        /// The hint shown while the box is empty. .NET Framework's text box has no placeholder, so a
        /// grey label inside the box shows it.
        /// </summary>
        public string PlaceholderText
        {
            get => box.Controls.OfType<Label>().FirstOrDefault()?.Text ?? string.Empty;
            set
            {
                if (box.Controls.OfType<Label>().FirstOrDefault() is not { } hint)
                {
                    hint = new Label { AutoSize = true, Location = new Point(1, 1), ForeColor = SystemColors.GrayText, Cursor = Cursors.IBeam };
                    hint.Click += (_, _) => box.Focus();
                    box.TextChanged += (_, _) => hint.Visible = box.TextLength == 0;
                    box.Controls.Add(hint);
                }
                hint.Text = value;
                hint.Visible = box.TextLength == 0;
            }
        }
    }
}

/// <summary>A new project's creation folder, ".melretra-project-" and a GUID, before it is moved into place.</summary>
internal sealed record LauncherProjectWorkspace(string RootPath);

/// <summary>The package list of the GitHub packages window, in the Hub's colours.</summary>
internal sealed class GitHubPackageListView : ListView
{
    internal GitHubPackageListView(LauncherPalette palette)
    {
        View = View.Details;
        FullRowSelect = true;
        HideSelection = false;
        MultiSelect = true;
        BorderStyle = BorderStyle.None;
        BackColor = palette.Field;
        ForeColor = palette.Primary;
    }
}

/// <summary>
/// A progress bar in the Hub's colours: a filled share for a known percentage, or, when
/// <see cref="Percent"/> is null, a band that moves with <see cref="Animation"/> (0 to 159).
/// </summary>
internal sealed class GitHubPackageProgressBar : Control
{
    private readonly LauncherPalette _palette;
    private double? _percent;
    private int _animation;

    internal GitHubPackageProgressBar(LauncherPalette palette)
    {
        _palette = palette;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
        Height = 6;
    }

    internal double? Percent
    {
        get => _percent;
        set
        {
            _percent = value is { } percent ? Math.Clamp(percent, 0, 100) : null;
            Invalidate();
        }
    }

    internal int Animation
    {
        get => _animation;
        set
        {
            _animation = ((value % 160) + 160) % 160;
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        using var track = new SolidBrush(_palette.Field);
        using var fill = new SolidBrush(_palette.Accent);
        e.Graphics.FillRectangle(track, ClientRectangle);
        var width = ClientSize.Width;
        if (_percent is { } percent)
            e.Graphics.FillRectangle(fill, 0, 0, (int)(width * percent / 100), ClientSize.Height);
        else
            e.Graphics.FillRectangle(fill, (int)(width * (_animation - 40) / 120.0), 0, width / 3, ClientSize.Height);
    }
}

/// <summary>The added, modified and deleted marks of the update view.</summary>
internal static class LauncherUpdateStatusGlyph
{
    /// <summary>Green for added, amber for modified, red for deleted, lighter on a dark background.</summary>
    internal static Color GetColor(LauncherUpdateChangeKind kind, Color background)
    {
        bool dark = background.GetBrightness() < 0.5f;
        return kind switch
        {
            LauncherUpdateChangeKind.Added => dark ? Color.FromArgb(103, 207, 137) : Color.FromArgb(26, 127, 55),
            LauncherUpdateChangeKind.Modified => dark ? Color.FromArgb(235, 163, 72) : Color.FromArgb(147, 87, 15),
            _ => dark ? Color.FromArgb(235, 105, 96) : Color.FromArgb(187, 43, 46),
        };
    }

    /// <summary>A filled circle in the kind's colour with a plus, a dot or a minus in it.</summary>
    internal static void Draw(Graphics graphics, Rectangle bounds, LauncherUpdateChangeKind kind, Color fore, Color back)
    {
        using var fill = new SolidBrush(GetColor(kind, back));
        using var mark = new Pen(back, Math.Max(1.5f, bounds.Width / 8f));
        graphics.FillEllipse(fill, bounds);
        float centerX = bounds.X + bounds.Width / 2f, centerY = bounds.Y + bounds.Height / 2f, arm = bounds.Width / 4f;
        if (kind != LauncherUpdateChangeKind.Modified) graphics.DrawLine(mark, centerX - arm, centerY, centerX + arm, centerY);
        if (kind == LauncherUpdateChangeKind.Added) graphics.DrawLine(mark, centerX, centerY - arm, centerX, centerY + arm);
        if (kind == LauncherUpdateChangeKind.Modified)
            using (var dot = new SolidBrush(back)) graphics.FillEllipse(dot, centerX - arm / 2, centerY - arm / 2, arm, arm);
    }
}
