using System;
using System.Collections.Generic;
using MelreTra.Build;

namespace MelreTra.Platform;

/// <summary>
/// Maps between target ids, platform ids and the platform/architecture enums.
/// </summary>
public interface IBuildTargetCatalog
{
    global::System.Collections.Generic.IReadOnlyList<global::MelreTra.Build.BuildTargetDescriptor> All { get; }

    global::System.Collections.Generic.IReadOnlyList<global::MelreTra.Build.BuildPlatformDescriptor> Platforms { get; }

    global::MelreTra.Build.BuildTargetDescriptor Get(
        global::System.String targetId);

    /// <summary>
    /// Non-throwing form of Get for ids that may be unknown.
    /// </summary>
    global::System.Boolean TryGet(
        global::System.String targetId,
        out global::MelreTra.Build.BuildTargetDescriptor descriptor);

    global::MelreTra.Build.BuildPlatformDescriptor GetPlatform(
        global::System.String platformId);

    global::System.String GetPlatformId(
        global::MelreTra.Build.BuildTargetPlatform platform);

    /// <summary>
    /// Accepts either a target id or a platform id and yields the platform id, so both forms can be
    /// compared.
    /// </summary>
    global::System.String NormalizePlatformId(
        global::System.String targetOrPlatformId);

    global::MelreTra.Build.BuildTargetDescriptor Resolve(
        global::MelreTra.Build.BuildTargetPlatform platform);

    /// <summary>
    /// The overload without an architecture leaves the choice of architecture to the catalog.
    /// </summary>
    global::MelreTra.Build.BuildTargetDescriptor Resolve(
        global::MelreTra.Build.BuildTargetPlatform platform,
        global::MelreTra.Build.BuildArchitecture architecture);

    global::MelreTra.Build.BuildTargetDescriptor InferCurrentDesktop();

    /// <summary>
    /// The overload taking a platform utility lets callers supply the platform facts used for the
    /// inference.
    /// </summary>
    global::MelreTra.Build.BuildTargetDescriptor InferCurrentDesktop(
        global::MelreTra.Platform.PlatformUtility platformService);

    global::System.String InferCurrentDesktopPlatformId();
}
