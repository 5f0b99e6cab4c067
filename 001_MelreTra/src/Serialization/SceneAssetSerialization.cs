/*
 * Builds live scenes from scene documents and turns scenes back into documents. Restore validates
 * the document, lets PrefabResolver resolve copies of its objects and prefab instance records, and
 * passes them to Build, which fills a new Scene and destroys it if building throws. Capture walks
 * every root hierarchy and turns each kept object into GameObjectData, with each component's
 * members captured by ComponentObjectGraphSerializer. PrefabAssetOperations reuses Build to place
 * prefab copies, remapping ids first so that "scene:" references inside member graphs point at the
 * new objects. Component type names are resolved once and cached, and UnregisterAssembly removes
 * the cached types of an assembly.
 */
using System.Reflection;
using MelreTra.DependencyInjection;

namespace MelreTra.Serialization;

/// <summary>
/// Turns scene documents into live scenes and back: restoring creates the game objects, their
/// transforms and components, parents them, then restores component members once every object of
/// the scene exists, so members can refer to each other.
/// </summary>
internal static class SceneAssetSerialization
{
    /// <summary>
    /// Keyed by the exact serialized type string, compared ordinally, and guarded by locking the
    /// dictionary itself.
    /// </summary>
    private static readonly Dictionary<string, Type> ComponentTypes = new(StringComparer.Ordinal);

    /// <summary>
    /// Looked up on every use, so a codec registered later is picked up; with none registered,
    /// Load, Deserialize and Codec all throw.
    /// </summary>
    private static ISceneDocumentCodec Codec =>
        RuntimeServiceContributions.GetDefault<ISceneDocumentCodec>()
        ?? throw new InvalidOperationException("No scene document codec is registered.");

    internal static Scene Load(string path, IServiceProvider? services) => Codec.Load(path, services!);

    internal static Scene Deserialize(string text, string? sourcePath)
    {
        // No service provider is passed to the codec here.
        var scene = Codec.Deserialize(text, null!);
        // A null sourcePath leaves whatever path the codec set.
        if (sourcePath is not null) scene.path = sourcePath;
        return scene;
    }

    /// <summary>
    /// Builds a scene from a document. With <paramref name="useResolvedId"/> the scene keeps the
    /// document's id; otherwise it gets a new one, so the same document can be loaded twice.
    /// </summary>
    internal static Scene Restore(SceneAssetData document, IServiceProvider? services, bool useResolvedId = true,
        string? path = null, IResourceObjectProvider? resources = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        AssetDataValidation.ValidateScene(document);
        var objects = AssetSnapshotClone.Clone(document.GameObjects);
        var references = AssetSnapshotClone.Clone(document.PrefabInstances);
        PrefabResolver.ResolveReferences(objects, references);
        // Only the scene id is replaced; Build keeps the document's game object and component ids,
        // so two loads of one document hold objects with the same ids.
        var scene = new Scene(document.Name, services) { Id = useResolvedId ? document.Id : Guid.NewGuid(), path = path ?? string.Empty };
        try
        {
            Build(objects, references, scene, resources);
        }
        catch
        {
            // Destroying the scene destroys the game objects already moved into it; the original
            // exception is then rethrown.
            BObject.DestroyImmediate(scene);
            throw;
        }
        return scene;
    }

    /// <summary>Restores the scene on a later frame, after yielding once, so a loading screen can show first.</summary>
    internal static async BTask<Scene> RestoreAsync(SceneAssetData document, IServiceProvider? services, AsyncLoadContext context,
        bool useResolvedId = true, string? path = null, IResourceObjectProvider? resources = null)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Cancellation is checked once, after the yield; Restore itself runs to the end in one go,
        // and progress jumps straight to 1.
        await BTask.Yield();
        context.cancellationToken.ThrowIfCancellationRequested();
        var scene = Restore(document, services, useResolvedId, path, resources);
        context.ReportProgress(1f);
        return scene;
    }

    /// <summary>The scene's document, parents before children; objects marked DontSave are left out.</summary>
    internal static SceneAssetData Capture(Scene scene)
    {
        ArgumentNullException.ThrowIfNull(scene);
        scene.ThrowIfDestroyed();
        var document = new SceneAssetData { Id = scene.Id, Name = scene.name, IsRuntimeSnapshot = RuntimeAssetReferences.IsTransient(scene) };
        foreach (var gameObject in scene.GetRootGameObjects().SelectMany(PrefabAssetOperations.Traverse))
        {
            // The flag is checked on each object on its own, since Traverse already yields every
            // descendant.
            if ((gameObject.hideFlags & HideFlags.DontSave) != 0) continue;
            document.GameObjects.Add(FromGameObject(gameObject));
            // Instance roots carry their prefab reference, and a copy of it is stored next to the
            // objects.
            if (gameObject.PrefabInstance is { } reference) document.PrefabInstances.Add(AssetSnapshotClone.Clone(reference));
        }
        return document;
    }

    internal static GameObjectData FromGameObject(GameObject gameObject)
    {
        ArgumentNullException.ThrowIfNull(gameObject);
        var transform = gameObject.transform;
        // The transform is stored in its own record and left out of Components; its rotation is
        // written as Fix64 text for Fix64.Parse in Build.
        return new GameObjectData
        {
            Id = gameObject.Id,
            Name = gameObject.name,
            Active = gameObject.activeSelf,
            Tag = gameObject.tag,
            Layer = gameObject.layer,
            IsStatic = gameObject.isStatic,
            Parent = transform.parent?.gameObject.Id,
            PrefabAsset = gameObject.PrefabAssetId,
            PrefabSource = gameObject.PrefabSourceId,
            Transform = new TransformData
            {
                Id = transform.Id,
                PrefabAsset = transform.PrefabAssetId,
                PrefabSource = transform.PrefabSourceId,
                LocalPosition = new FixedVector2Data(transform.localPosition),
                LocalRotation = transform.localRotation.ToString(),
                LocalScale = new FixedVector2Data(transform.localScale),
            },
            Components = [.. gameObject.components.Where(static component => component is not Transform).Select(static component => new ComponentData
            {
                Id = component.Id,
                Type = $"{component.GetType().FullName}, {component.GetType().Assembly.GetName().Name}",
                Enabled = component.enabled,
                PrefabAsset = component.PrefabAssetId,
                PrefabSource = component.PrefabSourceId,
                Graph = ComponentObjectGraphSerializer.Capture(component),
            })],
        };
    }

    /// <summary>Creates the objects of a document in the scene and returns them in document order.</summary>
    internal static List<GameObject> Build(IReadOnlyList<GameObjectData> objects, IReadOnlyList<PrefabReferenceData> references,
        Scene scene, IResourceObjectProvider? resources)
    {
        // created maps every game object and component id to its object, for parent lookups and
        // for resolving "scene:" references; members queues each component's graph and fields
        // until every object exists.
        var created = new Dictionary<Guid, BObject>();
        var members = new List<(BObject Target, ComponentGraphData? Graph, Dictionary<string, string> Fields)>();
        var result = new List<GameObject>(objects.Count);
        foreach (var data in objects)
        {
            var gameObject = new GameObject(data.Name)
            {
                Id = data.Id, activeSelf = data.Active, tag = data.Tag, layer = data.Layer, isStatic = data.IsStatic,
                PrefabAssetId = data.PrefabAsset, PrefabSourceId = data.PrefabSource,
            };
            var transform = gameObject.transform;
            transform.Id = data.Transform.Id;
            transform.PrefabAssetId = data.Transform.PrefabAsset;
            transform.PrefabSourceId = data.Transform.PrefabSource;
            transform.localPosition = data.Transform.LocalPosition.ToVector2();
            transform.localRotation = Fix64.Parse(data.Transform.LocalRotation);
            transform.localScale = data.Transform.LocalScale.ToVector2();
            // The transform is queued like a component, so its graph and fields are restored in
            // the later passes.
            Add(transform, data.Transform.Graph, data.Transform.Fields);
            foreach (var componentData in data.Components)
            {
                var type = ResolveComponentType(componentData.Type);
                // The type must have a parameterless constructor and derive from Component,
                // otherwise the whole build fails.
                if (!RuntimeTypeCache.TryCreateInstance(type, out var instance) || instance is not Component component)
                    throw new InvalidDataException($"Cannot create component '{componentData.Type}'.");
                component.Id = componentData.Id;
                component.enabled = componentData.Enabled;
                component.PrefabAssetId = componentData.PrefabAsset;
                component.PrefabSourceId = componentData.PrefabSource;
                gameObject.AddComponent(component);
                Add(component, componentData.Graph, componentData.Fields);
            }
            // Dictionary.Add throws on a repeated id, so ids must be unique across objects,
            // transforms and components.
            created.Add(gameObject.Id, gameObject);
            result.Add(gameObject);
        }
        // Parenting waits until every object exists, so a child may come before its parent in the
        // list; a parent id not in the document throws KeyNotFoundException.
        foreach (var data in objects)
            if (data.Parent is { } parent)
                ((GameObject)created[data.Id]).transform.SetParent(((GameObject)created[parent]).transform);
        foreach (var gameObject in result)
            if (gameObject.transform.parent is null) gameObject.MoveToScene(scene);
        foreach (var reference in references)
            if (created.GetValueOrDefault(reference.Root) is GameObject root) root.PrefabInstance = reference;
        foreach (var (target, graph, _) in members)
            if (graph is not null) ComponentObjectGraphSerializer.Restore(target, graph, id => created.GetValueOrDefault(id));
        foreach (var (target, _, fields) in members)
        {
            // Fields go to SceneReferenceRestorers with the given resources, or with
            // ResourceLoader.Objects when none were given; AfterDeserialize runs for every target,
            // even one with no fields, after all graphs are restored.
            if (target is Component component && fields.Count > 0) SceneReferenceRestorers.Restore(component, fields, resources ?? ResourceLoader.Objects);
            SerializationCallbackUtility.AfterDeserialize(target, notifyUnityObjectLifecycle: true);
        }
        return result;

        // Registers the component both for id lookup and for the deferred restore passes.
        void Add(Component component, ComponentGraphData? graph, Dictionary<string, string> fields)
        {
            created.Add(component.Id, component);
            members.Add((component, graph, fields));
        }
    }

    internal static void UnregisterAssembly(Assembly assembly)
    {
        // Dropping these entries makes a name that pointed into the assembly resolve again on its
        // next use.
        lock (ComponentTypes)
            foreach (var entry in ComponentTypes.Where(entry => entry.Value.Assembly == assembly).ToArray())
                ComponentTypes.Remove(entry.Key);
    }

    private static Type ResolveComponentType(string name)
    {
        lock (ComponentTypes)
        {
            // A cache hit skips the checks; only successful lookups are cached, so an unknown name
            // throws on every attempt.
            if (ComponentTypes.TryGetValue(name, out var cached)) return cached;
            var type = RuntimeTypeCache.ResolveSerializedType(name);
            if (type is null || !typeof(Component).IsAssignableFrom(type))
                throw new InvalidDataException($"The component type '{name}' is not loaded.");
            return ComponentTypes[name] = type;
        }
    }
}

/// <summary>Operations over live prefab instances and their serialized objects.</summary>
internal static class PrefabAssetOperations
{
    /// <summary>The root and every object below it, parents before children.</summary>
    internal static IEnumerable<GameObject> Traverse(GameObject root) => root.transform.Hierarchy().Select(static transform => transform.gameObject);

    /// <summary>A copy with every id, and every scene reference in its member graphs, mapped through <paramref name="ids"/>.</summary>
    internal static GameObjectData Remap(GameObjectData item, IReadOnlyDictionary<Guid, Guid> ids)
    {
        // Ids missing from the map stay as they are.
        Guid Map(Guid id) => ids.TryGetValue(id, out var mapped) ? mapped : id;
        // For ids {A→B}, a graph value "scene:A" becomes "scene:B", and the object, parent,
        // transform and component ids are mapped the same way.
        var copy = AssetSnapshotClone.Clone(item);
        copy.Id = Map(copy.Id);
        copy.Parent = copy.Parent is { } parent ? Map(parent) : null;
        copy.Transform.Id = Map(copy.Transform.Id);
        RemapGraph(copy.Transform.Graph, Map);
        foreach (var component in copy.Components)
        {
            component.Id = Map(component.Id);
            RemapGraph(component.Graph, Map);
        }
        return copy;
    }

    /// <summary>
    /// The object as an instance of a prefab asset places it: ids mapped into the instance, and,
    /// when <paramref name="connected"/>, every part linked to its source in the asset.
    /// </summary>
    internal static GameObjectData CloneForInstance(GameObjectData item, Guid sourceAssetId, IReadOnlyDictionary<Guid, Guid> objectIds, bool connected)
    {
        var copy = Remap(item, objectIds);
        // When connected, every part, components included, points at sourceAssetId whatever
        // argument it gets; when not connected, both links are null.
        Guid? Asset(Guid? _) => connected ? sourceAssetId : null;
        Guid? Source(Guid id) => connected ? id : null;
        (copy.PrefabAsset, copy.PrefabSource) = (Asset(item.PrefabAsset), Source(item.Id));
        (copy.Transform.PrefabAsset, copy.Transform.PrefabSource) = (Asset(item.Transform.PrefabAsset), Source(item.Transform.Id));
        for (int index = 0; index < copy.Components.Count; index++)
            (copy.Components[index].PrefabAsset, copy.Components[index].PrefabSource) = (Asset(null), Source(item.Components[index].Id));
        return copy;
    }

    /// <summary>
    /// Places a resolved copy of the prefab in the scene under a new root id; a connected
    /// instance remembers its placement, so later changes to the prefab merge into it.
    /// </summary>
    internal static GameObject Instantiate(PrefabAsset prefab, Scene scene, Transform? parent, bool connected)
    {
        ArgumentNullException.ThrowIfNull(prefab);
        ArgumentNullException.ThrowIfNull(scene);
        var source = PrefabResolver.Resolve(prefab);
        // The new root id is also the key Build's result is searched by below.
        var reference = new PrefabReferenceData { Asset = PrefabResolver.Reference(prefab), Root = Guid.NewGuid() };
        reference.ObjectIds[source.Root] = reference.Root;
        var instance = PrefabResolver.Map(source, reference, connected);
        List<PrefabReferenceData> references = connected ? [.. instance.Instances, reference] : instance.Instances;
        // The baseline copy is taken before Build, from the instance's objects as placed.
        if (connected) reference.Baseline = AssetSnapshotClone.Clone(instance.GameObjects);
        // Single throws unless exactly one created object has the root id; Build has already moved
        // the parentless root into the scene before it is reparented.
        var root = SceneAssetSerialization.Build(instance.GameObjects, references, scene, null).Single(item => item.Id == reference.Root);
        if (parent is not null) root.transform.SetParent(parent);
        return root;
    }

    private static void RemapGraph(ComponentGraphData? graph, Func<Guid, Guid> map)
    {
        if (graph is null) return;
        foreach (var member in graph.Members) RemapValue(member.Value, map);
    }

    private static void RemapValue(SerializedValueData value, Func<Guid, Guid> map)
    {
        // Only BObject values that carry a parseable "scene:" id change; the recursion then visits
        // members, items and both keys and values of entries, whatever the Kind.
        if (value.Kind == nameof(BObject) && value.Value.StartsWith("scene:", StringComparison.Ordinal) && Guid.TryParse(value.Value.AsSpan(6), out var id))
            value.Value = "scene:" + map(id);
        foreach (var member in value.Members) RemapValue(member.Value, map);
        foreach (var item in value.Items) RemapValue(item, map);
        foreach (var entry in value.Entries)
        {
            RemapValue(entry.Key, map);
            RemapValue(entry.Value, map);
        }
    }
}
