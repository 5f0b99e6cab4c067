namespace MelreTra.Rendering.Rhi;

public readonly record struct GraphicsUniformBinding(string Name, int OffsetBytes, int ComponentCount);
/// <summary>
/// Entry point defaults to "main" when a source does not name one.
/// </summary>
public readonly record struct GraphicsShaderSource(GraphicsShaderStage Stage,
    GraphicsShaderLanguage Language,
    string Code,
    string EntryPoint = "main");

/// <summary>
/// A graphics device of one backend: it creates meshes, clears and draws into the current render
/// target. What a device cannot do it reports through <see cref="Capabilities"/>.
/// </summary>
public interface IGraphicsDevice : IDisposable
{
    GraphicsDeviceCapabilities Capabilities { get; }
    void SetViewport(GraphicsRect viewport);
    void Clear(GraphicsClearFlags flags, System.Numerics.Vector4 color);
    IGraphicsMesh CreateMesh(string label, GraphicsVertexLayout layout, GraphicsPrimitiveTopology topology, GraphicsBufferUsage usage, ReadOnlySpan<float> vertices);
    void Draw(IGraphicsMesh mesh);
    /// <summary>Draws into the render target until the returned scope is disposed.</summary>
    IDisposable PushRenderTarget(IGraphicsRenderTarget renderTarget);
}

/// <summary>A rectangle of whole pixels.</summary>
public readonly record struct GraphicsRect(int X, int Y, int Width, int Height);

/// <summary>What a device of one backend is and can do.</summary>
public sealed record GraphicsDeviceCapabilities(
    GraphicsBackend Backend,
    string DeviceName,
    string DeviceVendor,
    string ApiVersion,
    GraphicsDeviceFeatures Features,
    int MaxTextureSize,
    bool SupportsComputeShaders = false,
    bool SupportsInstancing = false)
{
    public bool Supports(GraphicsDeviceFeatures feature) => (Features & feature) == feature;
}

/// <summary>The vertex and fragment shaders of one program.</summary>
public readonly record struct GraphicsShaderPair(GraphicsShaderSource Vertex, GraphicsShaderSource Fragment);

public readonly record struct GraphicsTextureDescription(
    int Width,
    int Height,
    GraphicsTextureFormat Format,
    GraphicsTextureUsage Usage = GraphicsTextureUsage.Sampled,
    GraphicsTextureFilter Filter = GraphicsTextureFilter.Linear,
    GraphicsTextureAddressMode AddressMode = GraphicsTextureAddressMode.ClampToEdge);

/// <summary>How many floats make one vertex: position, then the rest of its attributes.</summary>
public readonly record struct GraphicsVertexLayout(int FloatsPerVertex, int PositionComponents = 2);

/// <summary>Coarse counters of what a device drew.</summary>
public readonly record struct GraphicsDrawStatistics(long Frames, long DrawCalls, long Vertices, long Clears);

public readonly record struct GraphicsColorReadbackCapabilities(bool Supported, GraphicsTextureFormat Format);

public sealed record GraphicsColorReadbackRequest(GraphicsRect Region, GraphicsColorReadbackStatus Status, byte[] Pixels);
