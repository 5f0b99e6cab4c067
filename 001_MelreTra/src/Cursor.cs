/*
 * Exposes cursor state as static members that read and write CursorUtility.Current on every
 * access, so a replaced Current takes effect at once. Visibility and lock state can be set
 * directly; texture, hotspot and mode are only read here and change together through SetCursor.
 */
using MelreTra.Platform;

namespace MelreTra;

public static class Cursor
{
    public static bool visible
    {
        get { return CursorUtility.Current.visible; }
        set { CursorUtility.Current.visible = value; }
    }

    public static CursorLockMode lockState
    {
        get { return CursorUtility.Current.lockState; }
        set { CursorUtility.Current.lockState = value; }
    }

    public static BAsset texture
    {
        get { return CursorUtility.Current.texture; }
    }

    public static Vector2 hotspot
    {
        get { return CursorUtility.Current.hotspot; }
    }

    public static CursorMode mode
    {
        get { return CursorUtility.Current.mode; }
    }

    public static void SetCursor(BAsset cursorTexture, Vector2 cursorHotspot, CursorMode cursorMode)
    {
        CursorUtility.Current.SetCursor(cursorTexture, cursorHotspot, cursorMode);
    }

    /// <summary>
    /// Goes through the lockState property, so it reaches the same CursorUtility.Current as public
    /// callers.
    /// </summary>
    internal static CursorLockMode GetLockStateUnchecked()
    {
        return lockState;
    }

    internal static void SetLockStateUnchecked(CursorLockMode value)
    {
        lockState = value;
    }
}
