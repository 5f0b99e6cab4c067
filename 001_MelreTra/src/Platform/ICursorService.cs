/*
 * Holds cursor visibility and lock state as settable properties. Texture, hotspot and mode have no
 * setters here, so SetCursor is the only member that takes new values for them, and it sets all
 * three together.
 */
namespace MelreTra.Platform;

public interface ICursorService
{
    bool visible
    {
        get;
        set;
    }

    CursorLockMode lockState
    {
        get;
        set;
    }

    BAsset texture
    {
        get;
    }

    Vector2 hotspot
    {
        get;
    }

    CursorMode mode
    {
        get;
    }

    void SetCursor(
        BAsset cursorTexture,
        Vector2 cursorHotspot,
        CursorMode cursorMode);
}
