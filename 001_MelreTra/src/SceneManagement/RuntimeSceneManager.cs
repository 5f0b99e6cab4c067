namespace MelreTra.SceneManagement;

/// <summary>The scenes a runtime has loaded and which of them is active.</summary>
public interface IRuntimeSceneManager
{
    IReadOnlyList<Scene> LoadedScenes { get; }
    Scene? ActiveScene { get; }
    event Action<Scene, LoadSceneMode>? SceneLoaded;
    event Action<Scene>? SceneUnloaded;
    /// <summary>Raised with the scene that was active and the one that is now, if any.</summary>
    event Action<Scene, Scene?>? ActiveSceneChanged;
    void RegisterScene(Scene scene, LoadSceneMode mode);
    void SetActiveScene(Scene scene);
    void UnregisterScene(Scene scene, bool destroy);
    SceneUnloadOperation UnloadSceneAsync(Scene scene);
}

public sealed class RuntimeSceneManager : IRuntimeSceneManager
{
    private readonly List<Scene> _scenes = [];

    public IReadOnlyList<Scene> LoadedScenes => _scenes;
    public Scene? ActiveScene { get; private set; }
    public event Action<Scene, LoadSceneMode>? SceneLoaded;
    public event Action<Scene>? SceneUnloaded;
    public event Action<Scene, Scene?>? ActiveSceneChanged;

    /// <summary>
    /// Adds a loaded scene. A single-mode scene becomes active and the scenes loaded before it are
    /// unloaded and destroyed; an additive scene becomes active only when none is.
    /// </summary>
    public void RegisterScene(Scene scene, LoadSceneMode mode)
    {
        ArgumentNullException.ThrowIfNull(scene);
        scene.ThrowIfDestroyed();
        if (_scenes.Contains(scene)) throw new InvalidOperationException($"The scene '{scene.name}' is already loaded.");
        var previous = _scenes.ToArray();
        _scenes.Add(scene);
        SceneLoaded?.Invoke(scene, mode);
        if (mode == LoadSceneMode.Single || ActiveScene is null) SetActiveScene(scene);
        if (mode == LoadSceneMode.Single)
            foreach (var old in previous) UnregisterScene(old, destroy: true);
    }

    public void SetActiveScene(Scene scene)
    {
        if (!_scenes.Contains(scene)) throw new ArgumentException("Only a loaded scene can be active.", nameof(scene));
        var previous = ActiveScene;
        if (ReferenceEquals(previous, scene)) return;
        ActiveScene = scene;
        if (previous is not null) ActiveSceneChanged?.Invoke(previous, scene);
    }

    /// <summary>Removes a loaded scene; when it was active, the most recently loaded scene left takes its place.</summary>
    public void UnregisterScene(Scene scene, bool destroy)
    {
        ArgumentNullException.ThrowIfNull(scene);
        if (!_scenes.Remove(scene)) return;
        if (ReferenceEquals(ActiveScene, scene))
        {
            ActiveScene = _scenes.Count > 0 ? _scenes[^1] : null;
            ActiveSceneChanged?.Invoke(scene, ActiveScene);
        }
        SceneUnloaded?.Invoke(scene);
        if (destroy) BObject.DestroyImmediate(scene);
    }

    /// <summary>Unloads and destroys a loaded scene over the coming frames; succeeded is false when it was not loaded.</summary>
    public SceneUnloadOperation UnloadSceneAsync(Scene scene)
    {
        ArgumentNullException.ThrowIfNull(scene);
        return new SceneUnloadOperation(_ =>
        {
            if (!_scenes.Contains(scene)) return false;
            UnregisterScene(scene, destroy: true);
            return true;
        });
    }
}
