namespace MelreTra.Platform;

/// <summary>Describes a requested display resolution together with its full screen mode.</summary>
public sealed record DisplayResolutionRequest(Resolution Resolution, FullScreenMode Mode);

/// <summary>Requests resolutions and reports actual display state through the platform while leaving rendering resources to the renderer.</summary>
public interface IDisplayService
{
    /// <summary>Gets the current confirmed or initial display resolution; a zero-size value means no display is reported.</summary>
    Resolution currentResolution { get; }

    /// <summary>Gets or sets the known display resolutions.</summary>
    Resolution[] resolutions { get; set; }

    /// <summary>Gets the current safe area, using the full display area when the platform has no safe-area information.</summary>
    Rect safeArea { get; }

    /// <summary>Gets or requests full screen mode semantics; unsupported platforms retain windowed behavior.</summary>
    FullScreenMode fullScreenMode { get; set; }

    /// <summary>Gets or requests dpi; unsupported platforms decline setter requests without error.</summary>
    Fix64 dpi { get; set; }

    /// <summary>Gets the most recent requested resolution and mode, including a request not applied immediately.</summary>
    DisplayResolutionRequest? PendingResolution { get; }

    /// <summary>Changes window size, display mode, and preferred refresh rate.</summary>
    void SetResolution(int width, int height, FullScreenMode fullscreenMode, int preferredRefreshRate = 60);

    /// <summary>Reports the actual display size and display mode; width and height must be positive.</summary>
    void ReportDisplay(int width, int height, FullScreenMode fullscreenMode);

    /// <summary>Raised when safe-area state changes; unsupported platforms retain full-display safe area behavior.</summary>
    event Action<Rect>? safeAreaChanged { add { } remove { } }

    /// <summary>Reports device safe-area insets; unsupported platforms ignore them without error.</summary>
    void ReportSafeArea(Vector4 insets) { }
}
