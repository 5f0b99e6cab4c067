using System;

namespace MelreTra.SceneManagement;

public interface IAsyncSceneLoader :
    global::MelreTra.SceneManagement.ISceneLoader
{
    /// <summary>
    /// Async form of scene loading; the context is passed through to the load.
    /// </summary>
    global::MelreTra.BTask<global::MelreTra.Scene> LoadSceneAsync(
        global::System.String sceneNameOrPath,
        global::System.IServiceProvider services,
        global::MelreTra.AsyncLoadContext context);
}
