namespace MelreTra.Platform;

/// <summary>One node of an accessibility hierarchy; the root has no parent.</summary>
public sealed record PlatformAccessibilityNode(
    int Id,
    int? ParentId,
    PlatformAccessibilityRole Role,
    string Name,
    PlatformAccessibilityState State = PlatformAccessibilityState.None,
    PlatformAccessibilityLiveRegion LiveRegion = PlatformAccessibilityLiveRegion.Off);

/// <summary>The accessibility hierarchy of one document, handed to the platform adapter.</summary>
public sealed record PlatformAccessibilitySnapshot(IReadOnlyList<PlatformAccessibilityNode> Nodes);

/// <summary>A change the platform adapter announces, about one node or, for an announcement, with its text.</summary>
public sealed record PlatformAccessibilityEvent(PlatformAccessibilityEventKind Kind, int NodeId, string Text = "");
