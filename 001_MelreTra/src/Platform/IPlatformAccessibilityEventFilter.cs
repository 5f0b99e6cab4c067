/*
 * Decides from the event kind, document id and optional node id whether to notify.
 */
namespace MelreTra.Platform;

public interface IPlatformAccessibilityEventFilter
{
    bool ShouldNotify(
        PlatformAccessibilityEventKind kind,
        long documentId,
        int? nodeId);
}
