/*
 * Factory that wraps a non-null scene in a new SceneRuntime on every call.
 */
using MelreTra;

namespace MelreTra.DependencyInjection;

public sealed class SceneRuntimeFactory : ISceneRuntimeFactory
{
    public SceneRuntime Create(Scene scene)
    {
        ArgumentNullException.ThrowIfNull(scene);
        return new SceneRuntime(scene);
    }
}
