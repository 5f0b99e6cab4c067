/*
 * Graphics backends without explicit values, so their numbers follow declaration order: OpenGL is
 * 0, Auto is 5 and WebGL is 8.
 */
namespace MelreTra.Rendering.Rhi;

public enum GraphicsBackend
{
    OpenGL,
    Direct3D11,
    Direct3D12,
    Vulkan,
    WebGPU,
    Auto,
    Metal,
    OpenGLES,
    WebGL,
}
