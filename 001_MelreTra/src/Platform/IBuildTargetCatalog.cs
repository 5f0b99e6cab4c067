/*
 * Catalogs build targets and platforms by string id. It maps BuildTargetPlatform values,
 * optionally with a BuildArchitecture, to target descriptors, and it can infer a descriptor for
 * the current desktop.
 */
using System;
using System.Collections.Generic;
using MelreTra.Build;

namespace MelreTra.Platform;

public interface IBuildTargetCatalog
{
    IReadOnlyList<BuildTargetDescriptor> All { get; }

    IReadOnlyList<BuildPlatformDescriptor> Platforms { get; }

    /// <summary>
    /// TryGet pairs a bool result with an out descriptor for the same id lookup that Get performs.
    /// </summary>
    BuildTargetDescriptor Get(string targetId);

    bool TryGet(string targetId, out BuildTargetDescriptor descriptor);

    BuildPlatformDescriptor GetPlatform(string platformId);

    string GetPlatformId(BuildTargetPlatform platform);

    string NormalizePlatformId(string targetOrPlatformId);

    BuildTargetDescriptor Resolve(BuildTargetPlatform platform);

    BuildTargetDescriptor Resolve(BuildTargetPlatform platform, BuildArchitecture architecture);

    BuildTargetDescriptor InferCurrentDesktop();

    BuildTargetDescriptor InferCurrentDesktop(PlatformUtility platformService);

    string InferCurrentDesktopPlatformId();
}
