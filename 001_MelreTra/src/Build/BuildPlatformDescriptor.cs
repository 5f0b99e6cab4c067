/*
 * Immutable record pairing a platform identifier string with its build target platform.
 */
namespace MelreTra.Build;

public sealed record BuildPlatformDescriptor(
    string PlatformId,
    BuildTargetPlatform Platform);
