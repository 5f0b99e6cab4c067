namespace MelreTra.Platform;

/// <summary>Controls native and platform-provided touchscreen integration without exposing renderer terminology.</summary>
public sealed class TouchInputUtility
{
    /// <summary>
    /// Touch attachment goes through this service, so an unsupported host can return null instead
    /// of failing.
    /// </summary>
    private readonly ITouchInputService _implementation;

    /// <summary>Initializes the utility with an explicit touch-input seam for tests or alternate hosts.</summary>
    public TouchInputUtility(ITouchInputService implementation)
    {
        // Null is refused here so Attach can forward without checking.
        _implementation = implementation ?? throw new ArgumentNullException(nameof(implementation));
    }

    /// <summary>Gets the platform touch-input implementation installed for the calling runtime.</summary>
    public static TouchInputUtility Current => RuntimeServices.GetRequiredService<TouchInputUtility>();

    /// <summary>Attaches to a native window; unsupported native windows and platform backends decline without error.</summary>
    public ITouchInputSource? Attach(nint window, bool suppressEmulatedMouse = true) => _implementation.Attach(window, suppressEmulatedMouse);
}
