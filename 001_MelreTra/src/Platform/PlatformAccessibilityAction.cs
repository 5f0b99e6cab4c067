/*
 * Accessibility actions, with Focus as the zero default, followed by Activate, Increment and
 * Decrement.
 */
namespace MelreTra.Platform;

public enum PlatformAccessibilityAction
{
    Focus = 0,
    Activate = 1,
    Increment = 2,
    Decrement = 3,
}
