namespace MelreTra.Platform;

/// <summary>Controls platform text-input integration for native UI backends without exposing renderer handle types.</summary>
public interface ITextInputService
{
    /// <summary>Publishes the active text caret rectangle; unsupported native windows and backends decline without error.</summary>
    void SetCaret(nint window, Rect? caret);

    /// <summary>Releases any caret state associated with the native window; unsupported native windows and backends decline without error.</summary>
    void ReleaseWindow(nint window) => SetCaret(window, null);

    /// <summary>Gets whether the specified native window has active IME composition.</summary>
    bool IsComposing(nint window);

    /// <summary>Gets the specified native window's current IME composition string.</summary>
    string GetComposition(nint window) => string.Empty;
}
