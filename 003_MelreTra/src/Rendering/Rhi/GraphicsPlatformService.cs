using MelreTra.Platform;

namespace MelreTra.Rendering.Rhi;

/// <summary>
/// The graphics backends of this host: every concrete backend, available when a registered
/// device provider says so; the default is the first backend of the current desktop target.
/// </summary>
internal sealed class GraphicsPlatformService(BuildTargetUtility targets, IEnumerable<IGraphicsDeviceProvider> providers) : IGraphicsPlatformService
{
    private readonly IGraphicsDeviceProvider[] _providers = [.. providers];
    private GraphicsDeviceCapabilities? _active;

    public GraphicsBackend DefaultBackend => targets.InferCurrentDesktop().GraphicsBackends[0];
    public GraphicsBackend PreferredBackend { get; set; } = GraphicsBackend.Auto;
    public GraphicsDeviceCapabilities ActiveCapabilities => _active!;

    public IReadOnlyList<GraphicsBackendDescriptor> Backends =>
    [
        .. Enum.GetValues<GraphicsBackend>().Where(static backend => backend != GraphicsBackend.Auto).Select(backend =>
        {
            var support = _providers.FirstOrDefault(provider => provider.Backend == backend)?.QuerySupport()
                ?? new GraphicsBackendSupport(backend, GraphicsBackendAvailability.NotImplemented, "No device provider is registered.");
            return new GraphicsBackendDescriptor(backend, backend.ToString(), support.Availability != GraphicsBackendAvailability.NotImplemented,
                [Language(backend)], support.Availability, support.Reason);
        }),
    ];

    public void ReportActive(GraphicsDeviceCapabilities capabilities) => _active = capabilities ?? throw new ArgumentNullException(nameof(capabilities));

    /// <summary>The stem's vertex and fragment shaders in the backend's language, such as "Sprite.vert.glsl".</summary>
    public GraphicsShaderPair ResolveShaderVariant(GraphicsDeviceCapabilities capabilities, string resourceStem)
    {
        ArgumentNullException.ThrowIfNull(capabilities);
        ArgumentException.ThrowIfNullOrWhiteSpace(resourceStem);
        var language = Language(capabilities.Backend);
        var extension = language.ToString().ToLowerInvariant();
        return new(new(GraphicsShaderStage.Vertex, language, $"{resourceStem}.vert.{extension}"),
            new(GraphicsShaderStage.Fragment, language, $"{resourceStem}.frag.{extension}"));
    }

    /// <summary>
    /// Scales the normalized rectangle (origin at the bottom left) into the target; backends whose
    /// framebuffer origin is at the top get the rectangle flipped.
    /// </summary>
    public GraphicsRect ResolveViewport(GraphicsRect target, Rect normalizedViewport, GraphicsBackend backend)
    {
        int x = target.X + (int)Math.Round((double)(normalizedViewport.x * target.Width).RawValue / Fix64.One.RawValue);
        int width = (int)Math.Round((double)(normalizedViewport.width * target.Width).RawValue / Fix64.One.RawValue);
        int height = (int)Math.Round((double)(normalizedViewport.height * target.Height).RawValue / Fix64.One.RawValue);
        int bottom = (int)Math.Round((double)(normalizedViewport.y * target.Height).RawValue / Fix64.One.RawValue);
        int y = backend is GraphicsBackend.OpenGL or GraphicsBackend.OpenGLES or GraphicsBackend.WebGL
            ? target.Y + bottom
            : target.Y + target.Height - bottom - height;
        return new GraphicsRect(x, y, width, height);
    }

    private static GraphicsShaderLanguage Language(GraphicsBackend backend) => backend switch
    {
        GraphicsBackend.Direct3D11 or GraphicsBackend.Direct3D12 => GraphicsShaderLanguage.Hlsl,
        GraphicsBackend.Vulkan => GraphicsShaderLanguage.SpirV,
        GraphicsBackend.Metal => GraphicsShaderLanguage.Msl,
        GraphicsBackend.WebGPU => GraphicsShaderLanguage.Wgsl,
        _ => GraphicsShaderLanguage.Glsl,
    };
}
