/*
 * Live region levels in rising order: Off is 0, Polite is 1 and Assertive is 2.
 */
namespace MelreTra.Platform;

public enum PlatformAccessibilityLiveRegion
{
    Off = 0,
    Polite = 1,
    Assertive = 2,
}
