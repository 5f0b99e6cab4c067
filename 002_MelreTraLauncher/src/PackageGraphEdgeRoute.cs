using System.Drawing;
using System.Drawing.Drawing2D;

namespace MelreTra.Launcher;

/// <summary>Drawn route of a graph edge and its bounds for hit testing.</summary>
sealed record PackageGraphEdgeRoute(int Edge, GraphicsPath Path, RectangleF Bounds, PointF Source, PointF Target, float? TopLane, bool Optional);
