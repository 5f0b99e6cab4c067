/*
 * Builds a fixed table of build targets from a list of platforms, each with its architectures and
 * its graphics backends in order of preference. All expands that list into one descriptor per
 * platform and architecture, while Platforms keeps one descriptor per platform. Lookups by id
 * ignore case and either throw KeyNotFoundException or report failure through TryGet.
 * InferCurrentDesktop maps the running operating system and process architecture to a Windows,
 * macOS or Linux target.
 */
using System.Runtime.InteropServices;
using MelreTra.Build;
using MelreTra.Rendering.Rhi;

namespace MelreTra.Platform;

/// <summary>
/// The build targets MelreTra knows: one per platform and architecture, with target ids such as
/// "linux-x64" and platform ids such as "linux".
/// </summary>
internal sealed class DesktopBuildTargetCatalog : IBuildTargetCatalog
{
    /// <summary>
    /// Architecture order matters because Resolve(platform) takes the first one: macOS and Android
    /// default to Arm64. Every target of a platform shares the same backend array.
    /// </summary>
    private static readonly (BuildTargetPlatform Platform, string Id, BuildArchitecture[] Architectures, GraphicsBackend[] Backends)[] Known =
    [
        (BuildTargetPlatform.Windows, "windows", [BuildArchitecture.X64, BuildArchitecture.Arm64], [GraphicsBackend.Direct3D11, GraphicsBackend.Vulkan, GraphicsBackend.OpenGL]),
        (BuildTargetPlatform.Linux, "linux", [BuildArchitecture.X64, BuildArchitecture.Arm64], [GraphicsBackend.Vulkan, GraphicsBackend.OpenGL]),
        (BuildTargetPlatform.MacOS, "macos", [BuildArchitecture.Arm64, BuildArchitecture.X64], [GraphicsBackend.Metal]),
        (BuildTargetPlatform.Android, "android", [BuildArchitecture.Arm64, BuildArchitecture.Arm], [GraphicsBackend.Vulkan, GraphicsBackend.OpenGLES]),
        (BuildTargetPlatform.IOS, "ios", [BuildArchitecture.Arm64], [GraphicsBackend.Metal]),
        (BuildTargetPlatform.Web, "web", [BuildArchitecture.Wasm32], [GraphicsBackend.WebGPU, GraphicsBackend.WebGL]),
    ];

    /// <summary>
    /// A target id is the platform id, a dash and the lowercased enum name: (Linux, X64) gives
    /// "linux-x64", and (Web, Wasm32) gives "web-wasm32".
    /// </summary>
    public IReadOnlyList<BuildTargetDescriptor> All { get; } =
        [.. Known.SelectMany(static item => item.Architectures.Select(architecture => new BuildTargetDescriptor(
            $"{item.Id}-{architecture.ToString().ToLowerInvariant()}", item.Platform, architecture, item.Backends)))];

    public IReadOnlyList<BuildPlatformDescriptor> Platforms { get; } = [.. Known.Select(static item => new BuildPlatformDescriptor(item.Id, item.Platform))];

    public BuildTargetDescriptor Get(string targetId)
        => TryGet(targetId, out var descriptor) ? descriptor : throw new KeyNotFoundException($"Unknown build target '{targetId}'.");

    public bool TryGet(string targetId, out BuildTargetDescriptor descriptor)
    {
        // FirstOrDefault gives null when no id matches, including a null targetId; the
        // null-forgiving operator only quiets the compiler, so callers must check the return
        // value.
        descriptor = All.FirstOrDefault(item => string.Equals(item.TargetId, targetId, StringComparison.OrdinalIgnoreCase))!;
        return descriptor is not null;
    }

    /// <summary>
    /// Matches platform ids only, so a target id such as "linux-x64" throws here.
    /// </summary>
    public BuildPlatformDescriptor GetPlatform(string platformId)
        => Platforms.FirstOrDefault(item => string.Equals(item.PlatformId, platformId, StringComparison.OrdinalIgnoreCase))
           ?? throw new KeyNotFoundException($"Unknown build platform '{platformId}'.");

    /// <summary>
    /// First throws InvalidOperationException for a platform value absent from the table.
    /// </summary>
    public string GetPlatformId(BuildTargetPlatform platform) => Platforms.First(item => item.Platform == platform).PlatformId;

    /// <summary>
    /// A target id gives its platform's id, and a platform id comes back in the table's casing:
    /// "LINUX-ARM64" and "Linux" both give "linux". Anything else throws KeyNotFoundException from
    /// GetPlatform.
    /// </summary>
    public string NormalizePlatformId(string targetOrPlatformId)
        => TryGet(targetOrPlatformId, out var target) ? GetPlatformId(target.Platform) : GetPlatform(targetOrPlatformId).PlatformId;

    /// <summary>The platform's first architecture is its default.</summary>
    public BuildTargetDescriptor Resolve(BuildTargetPlatform platform) => All.First(item => item.Platform == platform);

    /// <summary>
    /// Throws for a pairing absent from the table, such as iOS on X64.
    /// </summary>
    public BuildTargetDescriptor Resolve(BuildTargetPlatform platform, BuildArchitecture architecture)
        => All.FirstOrDefault(item => item.Platform == platform && item.Architecture == architecture)
           ?? throw new KeyNotFoundException($"No build target for {platform} on {architecture}.");

    public BuildTargetDescriptor InferCurrentDesktop() => InferCurrentDesktop(PlatformUtility.Current);

    public BuildTargetDescriptor InferCurrentDesktop(PlatformUtility platformService)
    {
        ArgumentNullException.ThrowIfNull(platformService);
        // Windows is checked first, then macOS, then Linux. Any other system throws before the
        // architecture is examined.
        var platform = platformService.IsWindows ? BuildTargetPlatform.Windows
            : platformService.IsMacOS ? BuildTargetPlatform.MacOS
            : platformService.IsLinux ? BuildTargetPlatform.Linux
            : throw new PlatformNotSupportedException("The current operating system is not a desktop build target.");
        // Only X64 and Arm64 processes map; a 32-bit x86 process, for example, throws.
        var architecture = platformService.ProcessArchitecture switch
        {
            Architecture.X64 => BuildArchitecture.X64,
            Architecture.Arm64 => BuildArchitecture.Arm64,
            var other => throw new PlatformNotSupportedException($"No desktop build target runs on {other}."),
        };
        // The Windows, Linux and macOS entries each list both X64 and Arm64, so every pair that
        // reaches this call finds a target.
        return Resolve(platform, architecture);
    }

    /// <summary>
    /// Runs the full inference, so it throws in the same cases.
    /// </summary>
    public string InferCurrentDesktopPlatformId() => GetPlatformId(InferCurrentDesktop().Platform);
}
