using MelreTra.Rendering.Rhi;

namespace MelreTra.Build;

/// <summary>One build target: its id, platform, architecture and the graphics backends it can use, in order of preference.</summary>
public sealed record BuildTargetDescriptor(
    string TargetId,
    BuildTargetPlatform Platform,
    BuildArchitecture Architecture,
    IReadOnlyList<GraphicsBackend> GraphicsBackends);
