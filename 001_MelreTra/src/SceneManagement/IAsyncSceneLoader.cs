/*
 * Extends ISceneLoader with an asynchronous load that also takes an AsyncLoadContext.
 */
using System;

namespace MelreTra.SceneManagement;

public interface IAsyncSceneLoader : ISceneLoader
{
    BTask<Scene> LoadSceneAsync(string sceneNameOrPath, IServiceProvider services, AsyncLoadContext context);
}
