using MelreTra.Rendering.Rhi;
using System.Collections.Generic;
using System.Numerics;

namespace MelreTra.Rendering;

// Renders scenes onto a graphics device.
public interface ISceneRenderer : IDisposable
{
    GraphicsBackend Backend { get; }
    GraphicsDeviceCapabilities Capabilities { get; }

    /// <summary>
    /// Statistics of the most recently rendered frame.
    /// </summary>
    SceneRenderStatistics LastRenderStatistics { get; }

    /// <summary>
    /// Prepares the texture at <paramref name="source"/> for rendering.
    /// </summary>
    BTask<bool> PrepareTextureAsync(string source, AsyncLoadContext? context = null);

    /// <summary>
    /// Renders <paramref name="scenes"/> into <paramref name="viewport"/>;
    /// <paramref name="drawUi"/> false skips UI drawing.
    /// </summary>
    void RenderScene(
        IReadOnlyList<Scene> scenes,
        Scene activeScene,
        GraphicsRect viewport,
        bool drawUi = true);

    /// <summary>
    /// Clears the current render target viewport without drawing any scene geometry.
    /// </summary>
    void FillViewport(
        GraphicsRect viewport,
        Vector4 color);
}

public interface ISceneRendererFactory
{
    /// <summary>
    /// ownsDevice defaults to false; pass true to hand disposal of the device to the renderer.
    /// </summary>
    ISceneRenderer Create(IGraphicsDevice device, bool ownsDevice = false);
}

/// <summary>What the scene renderer drew in one frame.</summary>
public readonly record struct SceneRenderStatistics(int Scenes, int GameObjects, int DrawCalls, int Vertices, double Milliseconds);
