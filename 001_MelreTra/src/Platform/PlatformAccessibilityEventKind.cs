/*
 * Kinds of accessibility events, covering hierarchy changes, node changes, focus changes and
 * announcements.
 */
namespace MelreTra.Platform;

public enum PlatformAccessibilityEventKind
{
    HierarchyChanged = 0,
    NodeChanged = 1,
    FocusChanged = 2,
    Announcement = 3,
}
