using MelreTra.DependencyInjection;

namespace MelreTra;

/// <summary>A loaded scene: its game objects and the services its systems resolve.</summary>
public class Scene : BAsset
{
    private readonly List<GameObject> _gameObjects = [];

    public Scene(string name = "Scene", IServiceProvider? services = null)
    {
        this.name = name;
        Services = services ?? EmptyServiceProvider.Instance;
    }

    /// <summary>The path the scene was loaded from.</summary>
    public string path { get; set; } = string.Empty;
    public bool isCreated => !isDestroyed;
    public IServiceProvider Services { get; }
    /// <summary>Every game object in the scene, in the order they were added.</summary>
    public IReadOnlyList<GameObject> gameObjects => _gameObjects;

    public GameObject[] GetRootGameObjects() => [.. _gameObjects.Where(static item => item.transform.parent is null)];

    internal void Add(GameObject gameObject) => _gameObjects.Add(gameObject);
    internal void Remove(GameObject gameObject) => _gameObjects.Remove(gameObject);

    private protected override void OnDestroy()
    {
        foreach (var gameObject in _gameObjects.ToArray()) DestroyImmediate(gameObject);
    }
}
