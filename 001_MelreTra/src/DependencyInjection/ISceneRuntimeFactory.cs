/*
 * Declares a factory that builds one SceneRuntime from a given Scene.
 */
namespace MelreTra.DependencyInjection;

public interface ISceneRuntimeFactory
{
    SceneRuntime Create(
        Scene scene);
}
