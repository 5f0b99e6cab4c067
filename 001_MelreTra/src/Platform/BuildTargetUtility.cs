/*
 * Forwards build-target and build-platform queries to an injected IBuildTargetCatalog. These cover
 * listing all targets and platforms, looking them up by id, mapping a BuildTargetPlatform
 * (optionally with an architecture) to an id or descriptor, normalizing a target-or-platform id,
 * and inferring the descriptor for the current desktop. The catalog is its only state, and the
 * constructor rejects a null one. Current fetches the registered instance from RuntimeServices on
 * every read rather than caching it.
 */
using System;
using System.Collections.Generic;
using MelreTra.Build;

namespace MelreTra.Platform;

public sealed class BuildTargetUtility
{
    private readonly IBuildTargetCatalog _implementation;

    public BuildTargetUtility(IBuildTargetCatalog implementation)
    {
        _implementation = implementation ?? throw new ArgumentNullException(nameof(implementation));
    }

    public static BuildTargetUtility Current => RuntimeServices.GetRequiredService<BuildTargetUtility>();

    public IReadOnlyList<BuildTargetDescriptor> All => _implementation.All;
    public IReadOnlyList<BuildPlatformDescriptor> Platforms => _implementation.Platforms;
    public BuildTargetDescriptor Get(string targetId) => _implementation.Get(targetId);
    /// <summary>
    /// The out parameter is passed straight through, so its value after a false return is whatever
    /// the catalog assigns.
    /// </summary>
    public bool TryGet(string targetId, out BuildTargetDescriptor descriptor) => _implementation.TryGet(targetId, out descriptor);
    public BuildPlatformDescriptor GetPlatform(string platformId) => _implementation.GetPlatform(platformId);
    public string GetPlatformId(BuildTargetPlatform platform) => _implementation.GetPlatformId(platform);
    public string NormalizePlatformId(string targetOrPlatformId) => _implementation.NormalizePlatformId(targetOrPlatformId);
    public BuildTargetDescriptor Resolve(BuildTargetPlatform platform) => _implementation.Resolve(platform);
    public BuildTargetDescriptor Resolve(BuildTargetPlatform platform, BuildArchitecture architecture)
        => _implementation.Resolve(platform, architecture);
    public BuildTargetDescriptor InferCurrentDesktop() => _implementation.InferCurrentDesktop();
    /// <summary>
    /// This overload hands the given PlatformUtility to the catalog instead of relying on the
    /// parameterless inference.
    /// </summary>
    public BuildTargetDescriptor InferCurrentDesktop(PlatformUtility platformService) => _implementation.InferCurrentDesktop(platformService);
    public string InferCurrentDesktopPlatformId() => _implementation.InferCurrentDesktopPlatformId();
}
