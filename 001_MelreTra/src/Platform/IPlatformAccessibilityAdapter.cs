/*
 * Bridges accessibility to a native window handle. Each document's hierarchy is updated or removed
 * by its long id, and UpdateHierarchy also receives a callback that takes an int and an action and
 * returns a bool.
 */
using System;

namespace MelreTra.Platform;

public interface IPlatformAccessibilityAdapter :
    IDisposable
{
    bool IsScreenReaderActive
    {
        get;
    }

    void AttachWindow(
        nint nativeHandle);

    void UpdateHierarchy(
        long documentId,
        PlatformAccessibilitySnapshot snapshot,
        Func<int, PlatformAccessibilityAction, bool> performAction);

    void RemoveHierarchy(
        long documentId);

    void Notify(
        PlatformAccessibilityEvent accessibilityEvent);
}
