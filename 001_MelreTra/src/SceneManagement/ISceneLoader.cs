using System;

namespace MelreTra.SceneManagement;

public interface ISceneLoader
{
    global::MelreTra.Scene LoadScene(
        global::System.String sceneNameOrPath,
        global::System.IServiceProvider services);
}
