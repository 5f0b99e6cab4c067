// Stand-ins for what this machine cannot run: a native window with its input and render
// contexts, a GPU graphics device, and a scene renderer. The window raises Loaded, then Updating
// and Rendering once per frame at a fixed 60 frames a second without waiting, and closes on a
// quit request or after a frame count (MELRETRA_STANDIN_FRAMES, 120 when unset). The device keeps
// in memory what it is asked to clear and draw. The renderer draws one quad per active game
// object through the device.
using System.Diagnostics;
using System.Numerics;
using MelreTra.Build;
using MelreTra.Hosting;
using MelreTra.Rendering;
using MelreTra.Rendering.Rhi;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace MelreTra.Player.StandIns;

public static class StandInServiceCollectionExtensions
{
    public const string FramesEnvironmentVariable = "MELRETRA_STANDIN_FRAMES";

    /// <summary>Registers the stand-in window, contexts and renderer, unless the caller registered its own.</summary>
    public static IServiceCollection AddStandInPresentation(this IServiceCollection services)
    {
        var frames = int.TryParse(Environment.GetEnvironmentVariable(FramesEnvironmentVariable), out var count) && count > 0 ? count : 120;
        services.TryAddSingleton<IHostWindowFactory>(new StandInWindowFactory(frames));
        services.TryAddSingleton<IHostInputContextFactory, StandInInputContextFactory>();
        services.TryAddSingleton<ISceneRendererFactory, StandInSceneRendererFactory>();
        services.TryAddSingleton<IHostRenderContextFactory, StandInRenderContextFactory>();
        return services;
    }
}

public sealed class StandInWindowFactory(int frames) : IHostWindowFactory
{
    public IHostWindow Create(HostWindowOptions options) => new StandInWindow(options, frames);
}

public sealed class StandInWindow(HostWindowOptions options, int frames) : IHostWindow
{
    private const double FrameSeconds = 1d / 60d;
    private bool _closeRequested;

    public event Action? Loaded;
    public event Action<double>? Updating;
    public event Action<double>? Rendering;
    public event Action? Closing;
    public event Action<bool>? FocusChanged;

    public HostWindowSize Size => new(options.Width, options.Height);
    public HostWindowSize FramebufferSize => Size;
    public bool IsFullscreen => false;
    public bool VSync => options.VSync;
    public int FrameCount { get; private set; }

    public void Run()
    {
        FocusChanged?.Invoke(true);
        Loaded?.Invoke();
        while (!_closeRequested && FrameCount < frames)
        {
            Updating?.Invoke(FrameSeconds);
            Rendering?.Invoke(FrameSeconds);
            FrameCount++;
        }
        Closing?.Invoke();
    }

    public void Close() => _closeRequested = true;

    public void Dispose()
    {
    }
}

public sealed class StandInInputContextFactory : IHostInputContextFactory
{
    public IHostInputContext Create(IHostWindow window) => new StandInInputContext();

    /// <summary>No device sends input, so there is nothing to poll.</summary>
    private sealed class StandInInputContext : IHostInputContext
    {
        public void Poll()
        {
        }

        public void ApplyCursorState()
        {
        }

        public void Dispose()
        {
        }
    }
}

/// <summary>Creates a render context with its own stand-in device; every device it made stays listed.</summary>
public sealed class StandInRenderContextFactory(ISceneRendererFactory renderers) : IHostRenderContextFactory
{
    private readonly List<StandInGraphicsDevice> _devices = [];

    public IReadOnlyList<StandInGraphicsDevice> Devices => _devices;

    public IHostRenderContext Create(IHostWindow window, BuildTargetDescriptor buildTarget, GraphicsBackend preferredBackend)
    {
        var device = new StandInGraphicsDevice(GraphicsBackendSelector.GetCandidates(buildTarget, preferredBackend)[0]);
        _devices.Add(device);
        GraphicsUtility.Current.ReportActive(device.Capabilities);
        return new StandInRenderContext(device, renderers);
    }

    private sealed class StandInRenderContext(StandInGraphicsDevice device, ISceneRendererFactory renderers) : IHostRenderContext
    {
        private ISceneRenderer? _renderer;

        public GraphicsBackend Backend => device.Capabilities.Backend;

        public void MakeCurrent()
        {
        }

        public bool RenderFrame(int width, int height, Action<IGraphicsDevice, GraphicsRect> draw)
        {
            device.BeginFrame(width, height);
            draw(device, new GraphicsRect(0, 0, width, height));
            device.Present();
            return true;
        }

        public void Render(IReadOnlyList<Scene> scenes, Scene activeScene, int width, int height, bool drawUi)
        {
            _renderer ??= renderers.Create(device);
            device.BeginFrame(width, height);
            _renderer.RenderScene(scenes, activeScene, new GraphicsRect(0, 0, width, height), drawUi);
            device.Present();
        }

        public void Dispose()
        {
            _renderer?.Dispose();
            device.Dispose();
        }
    }
}

/// <summary>A graphics device that draws nothing but keeps, for each frame, what it was asked to do.</summary>
public sealed class StandInGraphicsDevice(GraphicsBackend backend) : IGraphicsPresentationDevice, IGraphicsDeviceStatistics
{
    private readonly List<string> _frame = [];
    private long _frames, _drawCalls, _vertices, _clears;

    public GraphicsDeviceCapabilities Capabilities { get; } = new(backend, "MelreTra stand-in device", "MelreTra", "1.0",
        GraphicsDeviceFeatures.Rasterization | GraphicsDeviceFeatures.DynamicVertexBuffers | GraphicsDeviceFeatures.AlphaBlending, 4096);

    public GraphicsDrawStatistics DrawStatistics => new(_frames, _drawCalls, _vertices, _clears);
    /// <summary>The commands of the frame being drawn, or of the last one presented.</summary>
    public IReadOnlyList<string> LastFrame => _frame;
    public bool VSyncEnabled { get; private set; }
    public bool IsDisposed { get; private set; }

    public void BeginFrame(int width, int height)
    {
        _frame.Clear();
        _frame.Add($"frame {width}x{height}");
    }

    public void Present() => _frames++;
    public void SetVSync(bool enabled) => VSyncEnabled = enabled;
    public void SetViewport(GraphicsRect viewport) => _frame.Add($"viewport {viewport.X},{viewport.Y} {viewport.Width}x{viewport.Height}");

    public void Clear(GraphicsClearFlags flags, Vector4 color)
    {
        _clears++;
        _frame.Add($"clear {flags}");
    }

    public IGraphicsMesh CreateMesh(string label, GraphicsVertexLayout layout, GraphicsPrimitiveTopology topology, GraphicsBufferUsage usage, ReadOnlySpan<float> vertices)
        => new Mesh(this, label, layout, topology, usage, vertices.ToArray());

    public void Draw(IGraphicsMesh mesh)
    {
        _drawCalls++;
        _vertices += mesh.VertexCount;
        _frame.Add($"draw {mesh.Label} {mesh.VertexCount}");
    }

    public IDisposable PushRenderTarget(IGraphicsRenderTarget renderTarget)
    {
        _frame.Add($"target {renderTarget.Label}");
        return new Mesh(this, "target-scope", new(2), GraphicsPrimitiveTopology.TriangleList, GraphicsBufferUsage.Static, []);
    }

    public void Dispose() => IsDisposed = true;

    private sealed class Mesh(IGraphicsDevice device, string label, GraphicsVertexLayout layout, GraphicsPrimitiveTopology topology, GraphicsBufferUsage usage, float[] vertices) : IGraphicsMesh
    {
        private float[] _vertices = vertices;

        public IGraphicsDevice Device => device;
        public string Label => label;
        public GraphicsVertexLayout Layout => layout;
        public GraphicsPrimitiveTopology Topology => topology;
        public GraphicsBufferUsage Usage => usage;
        public int VertexCount => _vertices.Length / layout.FloatsPerVertex;
        public void Update(ReadOnlySpan<float> vertices) => _vertices = vertices.ToArray();

        public void Dispose()
        {
        }
    }
}

public sealed class StandInSceneRendererFactory : ISceneRendererFactory
{
    public ISceneRenderer Create(IGraphicsDevice device, bool ownsDevice = false) => new StandInSceneRenderer(device, ownsDevice);

    /// <summary>Clears the viewport, then draws a unit quad (two triangles) at each active game object's position.</summary>
    private sealed class StandInSceneRenderer(IGraphicsDevice device, bool ownsDevice) : ISceneRenderer
    {
        private static readonly GraphicsVertexLayout Layout = new(2);
        private readonly Dictionary<Guid, IGraphicsMesh> _meshes = [];

        public GraphicsBackend Backend => device.Capabilities.Backend;
        public GraphicsDeviceCapabilities Capabilities => device.Capabilities;
        public SceneRenderStatistics LastRenderStatistics { get; private set; }

        public BTask<bool> PrepareTextureAsync(string source, AsyncLoadContext? context = null) => BTask.FromResult(false);

        public void RenderScene(IReadOnlyList<Scene> scenes, Scene activeScene, GraphicsRect viewport, bool drawUi = true)
        {
            var started = Stopwatch.GetTimestamp();
            FillViewport(viewport, new Vector4(0.06f, 0.09f, 0.1f, 1f));
            int objects = 0, vertices = 0;
            foreach (var scene in scenes)
                foreach (var gameObject in scene.gameObjects.Where(static item => item.activeSelf))
                {
                    var position = gameObject.transform.position;
                    float x = (float)((double)position.x.RawValue / (1L << 32)), y = (float)((double)position.y.RawValue / (1L << 32));
                    float[] quad = [x - .5f, y - .5f, x + .5f, y - .5f, x + .5f, y + .5f, x - .5f, y - .5f, x + .5f, y + .5f, x - .5f, y + .5f];
                    if (_meshes.TryGetValue(gameObject.Id, out var mesh)) mesh.Update(quad);
                    else _meshes[gameObject.Id] = mesh = device.CreateMesh(gameObject.name, Layout, GraphicsPrimitiveTopology.TriangleList, GraphicsBufferUsage.Dynamic, quad);
                    device.Draw(mesh);
                    objects++;
                    vertices += mesh.VertexCount;
                }
            LastRenderStatistics = new SceneRenderStatistics(scenes.Count, objects, objects, vertices, Stopwatch.GetElapsedTime(started).TotalMilliseconds);
        }

        public void FillViewport(GraphicsRect viewport, Vector4 color)
        {
            device.SetViewport(viewport);
            device.Clear(GraphicsClearFlags.Color | GraphicsClearFlags.Depth, color);
        }

        public void Dispose()
        {
            foreach (var mesh in _meshes.Values) mesh.Dispose();
            _meshes.Clear();
            if (ownsDevice) device.Dispose();
        }
    }
}
