/*
 * Wraps an injected ICursorService so that cursor visibility and lock state can be read and set,
 * and the current texture, hotspot and mode read, through one instance obtained via Current.
 */
using System;

namespace MelreTra.Platform;

public sealed class CursorUtility
{
    private readonly ICursorService _implementation;

    public CursorUtility(ICursorService implementation)
    {
        _implementation = implementation ?? throw new ArgumentNullException(nameof(implementation));
    }

    public static CursorUtility Current => RuntimeServices.GetRequiredService<CursorUtility>();

    public bool visible { get => _implementation.visible; set => _implementation.visible = value; }

    public CursorLockMode lockState { get => _implementation.lockState; set => _implementation.lockState = value; }

    public BAsset texture => _implementation.texture;

    public Vector2 hotspot => _implementation.hotspot;

    public CursorMode mode => _implementation.mode;

    /// <summary>
    /// texture, hotspot and mode have no setters in this wrapper; SetCursor passes all three to the
    /// service together.
    /// </summary>
    public void SetCursor(BAsset cursorTexture, Vector2 cursorHotspot, CursorMode cursorMode)
    {
        _implementation.SetCursor(cursorTexture, cursorHotspot, cursorMode);
    }
}
