/*
 * Loads a scene by name or path, using a given service provider.
 */
using System;

namespace MelreTra.SceneManagement;

public interface ISceneLoader
{
    Scene LoadScene(string sceneNameOrPath, IServiceProvider services);
}
