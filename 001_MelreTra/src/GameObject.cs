using MelreTra.Serialization;

namespace MelreTra;

/// <summary>An object in a scene, made of components; its first component is its Transform.</summary>
public sealed class GameObject : BObject
{
    private readonly List<Component> _components = [];

    public GameObject(string name = "GameObject", Scene? scene = null)
    {
        this.name = name;
        transform = AddComponent<Transform>();
        if (scene is not null) MoveToScene(scene);
    }

    public bool activeSelf { get; set; } = true;
    public string tag { get; set; } = "Untagged";
    public ulong layer { get; set; } = SortingLayer.Default;
    public bool isStatic { get; set; }
    public Transform transform { get; }
    public IReadOnlyList<Component> components => _components;
    public Scene? scene => SceneUnchecked is { isDestroyed: false } owner ? owner : null;
    /// <summary>The owning scene, even when it is destroyed.</summary>
    internal Scene? SceneUnchecked { get; private set; }
    /// <summary>The prefab placement this object is the root of.</summary>
    internal PrefabReferenceData? PrefabInstance { get; set; }

    public T AddComponent<T>() where T : Component, new() => (T)AddComponent(new T());

    /// <summary>Attaches a component made elsewhere, such as one a document restores.</summary>
    public Component AddComponent(Component component)
    {
        ArgumentNullException.ThrowIfNull(component);
        ThrowIfDestroyed();
        if (component.gameObject is not null) throw new InvalidOperationException("The component already belongs to a game object.");
        component.gameObject = this;
        _components.Add(component);
        return component;
    }

    public T? GetComponent<T>() where T : Component => _components.OfType<T>().FirstOrDefault();

    /// <summary>Moves the object, with its children, into a scene.</summary>
    public void MoveToScene(Scene scene)
    {
        ArgumentNullException.ThrowIfNull(scene);
        scene.ThrowIfDestroyed();
        foreach (var item in transform.Hierarchy())
        {
            item.gameObject.SceneUnchecked?.Remove(item.gameObject);
            item.gameObject.SceneUnchecked = scene;
            scene.Add(item.gameObject);
        }
    }

    private protected override void OnDestroy()
    {
        foreach (var child in transform.children.ToArray()) DestroyImmediate(child.gameObject);
        transform.SetParent(null);
        foreach (var component in _components.ToArray()) DestroyImmediate(component);
        SceneUnchecked?.Remove(this);
    }
}

/// <summary>A part of a game object.</summary>
public class Component : BObject
{
    public GameObject gameObject { get; internal set; } = null!;
    public Transform transform => gameObject.transform;
    public bool enabled { get; set; } = true;
}

/// <summary>Position, rotation in degrees and scale of a game object, relative to its parent.</summary>
public sealed class Transform : Component
{
    private readonly List<Transform> _children = [];

    public Transform? parent { get; private set; }
    public IReadOnlyList<Transform> children => _children;
    public Vector2 localPosition { get; set; } = Vector2.zero;
    public Fix64 localRotation { get; set; }
    public Vector2 localScale { get; set; } = Vector2.one;

    /// <summary>The transform from this object's space to world space.</summary>
    public AffineTransform2D localToWorld
    {
        get
        {
            var local = AffineTransform2D.TRS(localPosition, localRotation, localScale);
            return parent is null ? local : parent.localToWorld * local;
        }
    }

    public Vector2 position => localToWorld.translation;

    /// <summary>Re-parents the object; the new parent must not be the object or one of its children.</summary>
    public void SetParent(Transform? newParent)
    {
        if (ReferenceEquals(newParent, parent)) return;
        for (var ancestor = newParent; ancestor is not null; ancestor = ancestor.parent)
            if (ReferenceEquals(ancestor, this)) throw new InvalidOperationException("A transform cannot become its own descendant.");
        parent?._children.Remove(this);
        parent = newParent;
        newParent?._children.Add(this);
        if (newParent?.gameObject.SceneUnchecked is { } scene && !ReferenceEquals(scene, gameObject.SceneUnchecked))
            gameObject.MoveToScene(scene);
    }

    /// <summary>This transform and every transform below it, parents before children.</summary>
    internal IEnumerable<Transform> Hierarchy()
    {
        yield return this;
        foreach (var child in _children.ToArray())
            foreach (var item in child.Hierarchy())
                yield return item;
    }
}
