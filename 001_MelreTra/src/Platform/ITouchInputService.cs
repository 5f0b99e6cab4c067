/*
 * Attaches touch input to a native window handle and returns the resulting source.
 */
namespace MelreTra.Platform;

public interface ITouchInputService
{
    ITouchInputSource Attach(
        nint window,
        bool suppressEmulatedMouse = true);
}
