/*
 * Draws a padlock outline for the package browser and defines records for the nodes and links of
 * the package diagram.
 */
using System.Drawing.Drawing2D;

namespace MelreTra.Launcher;

internal static class PackageBrowserDrawing
{
    /// <summary>
    /// The padlock fills about 10 by 13 units from (x, y), multiplied by scale. Its pen width is
    /// set to scale, which changes the caller's pen.
    /// </summary>
    internal static void Lock(
        Graphics graphics,
        Pen pen,
        float x,
        float y,
        float scale)
    {
        pen.Width = scale;
        // The upper half of a 6 by 8 ellipse forms the shackle, which meets the body starting 5
        // units down.
        graphics.DrawArc(
            pen,
            x + 2 * scale,
            y,
            6 * scale,
            8 * scale,
            180,
            180);
        graphics.DrawRectangle(
            pen,
            x,
            y + 5 * scale,
            10 * scale,
            8 * scale);
        // A short vertical line in the middle of the body draws the keyhole.
        graphics.DrawLine(
            pen,
            x + 5 * scale,
            y + 8 * scale,
            x + 5 * scale,
            y + 10 * scale);
    }
}

internal sealed record PackageDiagramNode(
    string PackageId,
    LauncherPackageEdge Edge,
    bool Incoming);

internal sealed record PackageDiagramLink(
    PackageDiagramNode Node,
    GraphicsPath Path,
    PointF Source,
    PointF Target);
