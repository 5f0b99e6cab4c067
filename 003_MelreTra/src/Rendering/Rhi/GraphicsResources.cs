using System.Numerics;
using MelreTra;

namespace MelreTra.Rendering.Rhi;

public enum GraphicsBackendAvailability
{
    Available,
    Unavailable,
    NotImplemented
}

/// <summary>
/// Bit flags: combine with |, and None is the empty set.
/// </summary>
[Flags]
public enum GraphicsDeviceFeatures
{
    None = 0,
    Rasterization = 1 << 0,
    ShaderPrograms = 1 << 1,
    StaticVertexBuffers = 1 << 2,
    DynamicVertexBuffers = 1 << 3,
    SampledTextures = 1 << 4,
    RenderTargets = 1 << 5,
    DepthTextures = 1 << 6,
    AlphaBlending = 1 << 7,
    ScissorRectangles = 1 << 8,
    /// <summary>
    /// A new feature needs the next free bit, 1 &lt;&lt; 10; reusing a bit would merge two
    /// features.
    /// </summary>
    DepthBias = 1 << 9
}

public enum GraphicsPrimitiveTopology
{
    TriangleList,
    LineList,
}

public enum GraphicsBufferUsage
{
    Static,
    Dynamic
}

public enum GraphicsBlendMode
{
    /// <summary>Replace the pixel, used for opaque geometry and depth prepasses.</summary>
    Disabled,

    /// <summary>Straight-alpha source blending for UI and transparent geometry.</summary>
    AlphaBlend
}

public enum GraphicsCullMode
{
    None,
    Back,
    Front
}

/// <summary>
/// Combine flags to clear several buffers in one call, for example Color | Depth = 3.
/// </summary>
[Flags]
public enum GraphicsClearFlags
{
    None = 0,
    Color = 1 << 0,
    Depth = 1 << 1,
    Stencil = 1 << 2
}

public enum GraphicsShaderStage
{
    Vertex,
    Fragment
}

/// <summary>
/// Source or bytecode language of a shader program.
/// </summary>
public enum GraphicsShaderLanguage
{
    Glsl,
    Hlsl,
    SpirV,
    Wgsl,
    Msl,
}

public enum GraphicsTextureFormat
{
    R8Unorm,
    Rgba8Unorm,
    Depth24Unorm,
    Depth24Stencil8,
    /// <summary>
    /// Block-compressed formats; check IGraphicsTextureFormatSupport before creating textures in
    /// them.
    /// </summary>
    Bc1RgbaUnorm,
    Bc3RgbaUnorm,
    Bc7RgbaUnorm,
    Etc2Rgba8Unorm,
    Astc4x4Unorm,
}

public enum GraphicsTextureFilter
{
    Nearest,
    Linear
}

public enum GraphicsTextureAddressMode
{
    ClampToEdge,
    Repeat,
    MirroredRepeat
}

/// <summary>
/// Both flags may be set together, giving the value 3.
/// </summary>
[Flags]
public enum GraphicsTextureUsage
{
    None = 0,
    Sampled = 1 << 0,
    RenderTarget = 1 << 1
}

public enum GraphicsColorReadbackStatus
{
    Pending,
    Ready,
    Unavailable,
    Failed,
    Disposed
}

/// <summary>
/// Every resource reports the device that created it; Label names it in diagnostics.
/// </summary>
public interface IGraphicsResource : IDisposable
{
    IGraphicsDevice Device { get; }
    string Label { get; }
}

/// <summary>Optional coarse diagnostic counters implemented by concrete graphics devices.</summary>
public interface IGraphicsDeviceStatistics
{
    GraphicsDrawStatistics DrawStatistics { get; }
}

public interface IGraphicsMesh : IGraphicsResource
{
    GraphicsVertexLayout Layout { get; }
    GraphicsPrimitiveTopology Topology { get; }
    GraphicsBufferUsage Usage { get; }
    int VertexCount { get; }
    void Update(ReadOnlySpan<float> vertices);
}

public interface IGraphicsTexture2D : IGraphicsResource
{
    GraphicsTextureDescription Description { get; }
    void Update(ReadOnlySpan<byte> pixels);
}
public interface IGraphicsTextureFormatSupport
{
    bool SupportsTextureFormat(GraphicsTextureFormat format);
}

/// <summary>
/// Creates graphics devices for one backend.
/// </summary>
public interface IGraphicsDeviceProvider
{
    GraphicsBackend Backend { get; }
    GraphicsBackendSupport QuerySupport();
    IGraphicsDevice CreateDevice();
}

/// <summary>
/// A provider-prepared immutable image from which textures can be created.
/// </summary>
public interface IGraphicsPreparedImage : IDisposable
{
    int Width { get; }
    int Height { get; }
    /// <summary>
    /// A long value, so large images do not overflow int when computing their size.
    /// </summary>
    long ByteSize { get; }
    /// <summary>
    /// May be called more than once to create several textures from one prepared image.
    /// </summary>
    IGraphicsTexture2D CreateTexture(string label, GraphicsTextureDescription description);
}

/// <summary>Optional capability that prepares encoded image bytes.</summary>
public interface IGraphicsEncodedImagePreparation
{
    BTask<IGraphicsPreparedImage> PrepareEncodedImageAsync(byte[] encoded, AsyncLoadContext context);
}

/// <summary>Optional maintenance of retired graphics resources.</summary>
public interface IGraphicsResourceRetirementMaintenance
{
    /// <summary>
    /// Frees retired resources. Returns false while retired resources remain pending.
    /// </summary>
    bool TryFlushRetiredResources();
}
public interface IGraphicsResourceRetirement
{
    /// <summary>
    /// Freeing is deferred until TryFlushRetiredResources returns true, rather than done
    /// immediately.
    /// </summary>
    void RetireResource(IDisposable resource);
}

/// <summary>
/// Optional disposal of a resource together with its dependent.
/// </summary>
public interface IGraphicsResourceDisposal
{
    void DisposeResource(IDisposable resource, IDisposable dependent);
}

/// <summary>Backend state cache. Providers call InvalidateState after external native changes.</summary>
public interface IGraphicsStateCache
{
    GraphicsBindingStatistics BindingStatistics { get; }
    /// <summary>
    /// Call this after native state is changed outside the device, so stale cached bindings are not
    /// trusted.
    /// </summary>
    void InvalidateState();
}
