namespace MelreTra.Platform;

/// <summary>Controls platform text-input integration without exposing renderer or clipboard terminology.</summary>
public sealed class TextInputUtility
{
    /// <summary>
    /// Native window handles are passed through untouched, so the service alone decides which
    /// windows it supports.
    /// </summary>
    private readonly ITextInputService _implementation;

    /// <summary>Initializes the utility with an explicit platform text-input seam for tests or alternate hosts.</summary>
    public TextInputUtility(ITextInputService implementation)
    {
        // A null seam is rejected at construction rather than on first use.
        _implementation = implementation ?? throw new ArgumentNullException(nameof(implementation));
    }

    /// <summary>Gets the platform text-input implementation installed for the calling runtime.</summary>
    public static TextInputUtility Current => RuntimeServices.GetRequiredService<TextInputUtility>();

    /// <summary>Publishes the active text caret rectangle; unsupported native windows and backends decline without error.</summary>
    public void SetCaret(IntPtr window, Rect? caret) => _implementation.SetCaret(window, caret);

    /// <summary>Releases any caret state associated with the native window; unsupported native windows and backends decline without error.</summary>
    public void ReleaseWindow(IntPtr window) => _implementation.ReleaseWindow(window);

    /// <summary>Gets whether the specified native window has active IME composition.</summary>
    public bool IsComposing(IntPtr window) => _implementation.IsComposing(window);

    /// <summary>Gets the specified native window's current IME composition string.</summary>
    public string GetComposition(IntPtr window) => _implementation.GetComposition(window);
}
