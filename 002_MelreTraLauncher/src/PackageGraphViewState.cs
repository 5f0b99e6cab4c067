namespace MelreTra.Launcher;

/// <summary>
/// Snapshot of the <see cref="PackageGraphCanvas"/> zoom / pan / selection state.
/// </summary>
internal readonly record struct PackageGraphViewState(
    float Zoom,
    System.Drawing.PointF Offset,
    bool FitOnResize,
    System.Drawing.Size Viewport,
    string? SelectedId,
    LauncherPackageGraph Graph);
