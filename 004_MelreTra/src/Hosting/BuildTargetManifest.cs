using MelreTra.Platform;
using MelreTra.Rendering.Rhi;

namespace MelreTra.Build;

/// <summary>The build target a Player runs as, and how its managed code runs.</summary>
public sealed class BuildTargetManifest
{
    public string TargetId { get; set; } = string.Empty;
    public BuildTargetPlatform Platform { get; set; }
    public BuildArchitecture Architecture { get; set; }
    public List<GraphicsBackend> GraphicsBackends { get; set; } = [];
    public ManagedCodeRuntimeKind ManagedCodeRuntime { get; set; }

    public BuildTargetDescriptor ToDescriptor() => new(TargetId, Platform, Architecture, GraphicsBackends);
}

public static class BuildTargetManifestSerializer
{
    /// <summary>
    /// The packaged manifest (Assets/__MelreTra/Player/MelreTra.BuildTarget.yaml) of the project
    /// folder, by default the running project or the Player's directory; a development project has
    /// none and runs as the current desktop target.
    /// </summary>
    public static BuildTargetManifest LoadCurrent(string? projectDirectory, FileUtility fileSystem, PathUtility pathService, PlatformUtility platformService)
    {
        ArgumentNullException.ThrowIfNull(fileSystem);
        ArgumentNullException.ThrowIfNull(pathService);
        ArgumentNullException.ThrowIfNull(platformService);
        var root = projectDirectory ?? (string.IsNullOrEmpty(Application.dataPath) ? platformService.BaseDirectory : Application.dataPath);
        var path = pathService.Combine(root, Hosting.HostPackagedResourceAddresses.BuildTargetManifest);
        if (fileSystem.FileExists(path)) return YamlUtility.Deserialize<BuildTargetManifest>(fileSystem.ReadAllText(path), strict: true);
        var target = BuildTargetUtility.Current.InferCurrentDesktop(platformService);
        return new BuildTargetManifest
        {
            TargetId = target.TargetId,
            Platform = target.Platform,
            Architecture = target.Architecture,
            GraphicsBackends = [.. target.GraphicsBackends],
            ManagedCodeRuntime = Hosting.AotInterpreterRuntimeHost.IsInterpreterEnabled ? ManagedCodeRuntimeKind.AotInterpreter : ManagedCodeRuntimeKind.CoreClr,
        };
    }
}
