/*
 * Prefab assets are captured, loaded and saved through a codec and backends looked up from
 * RuntimeServiceContributions, and each lookup throws when nothing is registered. Capture turns a
 * live hierarchy into a PrefabAssetData: it remaps ids into the asset's id space, cuts links to
 * the root's own asset, records nested instances, and rejects references to scene objects outside
 * the hierarchy. PrefabResolver clones portable prefab data locally and hands everything else to a
 * backend; Map moves asset ids into an instance's id space. SceneAssetLoading splits scene loading
 * into ReadData, which decodes bytes, and Restore, which builds the Scene.
 */
using System;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using MelreTra;
using MelreTra.DependencyInjection;

namespace MelreTra.Serialization;
internal static class PrefabAssetSerialization
{
    /// <summary>
    /// Resolved on every access rather than cached, so each call sees the current registration and
    /// throws InvalidOperationException if none exists.
    /// </summary>
    private static IPrefabDocumentCodec Codec =>
        RuntimeServiceContributions.GetDefault<IPrefabDocumentCodec>()
        ?? throw new InvalidOperationException("No prefab document codec is registered.");

    internal static PrefabAsset Load(string path) => Codec.Load(path);
    internal static PrefabAsset Deserialize(string text, string sourcePath = "") => Codec.Deserialize(text, sourcePath);
    internal static string Serialize(PrefabAsset prefab) => Codec.Serialize(prefab);
    internal static string Serialize(GameObject root, Guid? assetId = null) => Codec.Serialize(root, assetId);
    internal static void Save(PrefabAsset prefab, string path) => Codec.Save(prefab, path);
    internal static PrefabAsset Save(GameObject root, string path, Guid? assetId = null) => Codec.Save(root, path, assetId);

    internal static PrefabAssetData Capture(GameObject root, Guid? assetId = null)
    {
        ArgumentNullException.ThrowIfNull(root);
        // Materialized once because the loop below needs every item and compares each one with
        // root.
        var items = PrefabAssetOperations.Traverse(root).ToArray();
        var ids = CaptureIdMap(root);
        // The id comes from the explicit assetId first, then the root's existing PrefabAssetId,
        // and only then a fresh Guid. Root uses the root's mapped id from CaptureIdMap.
        var document = new PrefabAssetData
        {
            Id = assetId ?? (root.PrefabAssetId is Guid existing ? existing : Guid.NewGuid()),
            Name = root.name,
            Root = ids[root.Id]
        };
        foreach (var item in items)
        {
            // Each object is serialized, then every id in it is rewritten through the capture map,
            // so the document uses asset ids rather than live ids.
            var graph = PrefabAssetOperations.Remap(SceneAssetSerialization.FromGameObject(item), ids);
            // The root must have no parent in the asset, even if it sits under another object in
            // the scene.
            if (item == root) graph.Parent = null;
            // Links to the asset being written are dropped, so captured objects do not claim to
            // come from themselves.
            ClearLink(graph, root.PrefabAssetId);
            document.GameObjects.Add(graph);
            // Only prefab instances below the root count as nested; the root's own instance is
            // handled by the id map instead.
            if (item != root && item.PrefabInstance is { } nested)
                document.Instances.Add(PrefabResolver.RemapReference(nested, ids));
        }

        var localIds = PrefabResolver.Ids(document.GameObjects).ToHashSet();
        // Walks a serialized value recursively through members, items and dictionary keys and
        // values. A BObject value "scene:<guid>" passes only if the guid names a captured object.
        // Values that are not BObjects, or whose text does not parse as a guid after the
        // six-character prefix, are not checked.
        void ValidateReference(SerializedValueData value)
        {
            if (value.Kind == nameof(BObject)
                && value.Value.StartsWith("scene:", StringComparison.Ordinal)
                && Guid.TryParse(value.Value.AsSpan(6), out var targetId)
                && !localIds.Contains(targetId))
            {
                throw new InvalidDataException("Prefab assets cannot reference scene objects outside their hierarchy.");
            }
            foreach (var member in value.Members) ValidateReference(member.Value);
            foreach (var item in value.Items) ValidateReference(item);
            foreach (var entry in value.Entries)
            {
                ValidateReference(entry.Key);
                ValidateReference(entry.Value);
            }
        }

        foreach (var item in document.GameObjects)
        {
            // The transform's graph is checked first, then each component's graph; null graphs
            // have nothing to check.
            foreach (var graph in item.Components.Select(static component => component.Graph).Prepend(item.Transform.Graph))
            {
                if (graph is null) continue;
                foreach (var member in graph.Members) ValidateReference(member.Value);
            }
        }
        return document;
    }

    /// <summary>
    /// Maps the live id of every game object and component to its asset id. When the root is a
    /// prefab instance, its ObjectIds (source to instance) is inverted, and ids missing from it
    /// keep their own value. Otherwise, objects from the root's own asset take their PrefabSourceId
    /// when one is set; all others keep their own id. ToDictionary throws on duplicate keys.
    /// </summary>
    internal static Dictionary<Guid, Guid> CaptureIdMap(GameObject root)
    {
        Dictionary<Guid, Guid>? sourceIds = root.PrefabInstance?.ObjectIds
            .ToDictionary(static pair => pair.Value, static pair => pair.Key);
        return PrefabAssetOperations.Traverse(root).SelectMany(static item => item.components.Cast<BObject>().Prepend(item))
            .ToDictionary(
                static item => item.Id,
                item => sourceIds is not null
                    ? sourceIds.GetValueOrDefault(item.Id, item.Id)
                    : (item.PrefabAssetId == root.PrefabAssetId ? item.PrefabSourceId : null) ??
                      item.Id);
    }

    /// <summary>
    /// Variant saving has no codec path; it needs a registered IPrefabAuthoringBackend and throws
    /// without one.
    /// </summary>
    internal static PrefabAsset SaveVariant(GameObject root, PrefabAsset basePrefab, string path, Guid? assetId = null) =>
        (RuntimeServiceContributions.GetDefault<IPrefabAuthoringBackend>()
            ?? throw new InvalidOperationException("No source prefab authoring service is registered."))
            .SaveVariant(root, basePrefab, path, assetId);
    /// <summary>
    /// Clears both the asset and source link on the object, its transform and its components, but
    /// only where the asset matches outerAsset. A null outerAsset matches entries whose asset is
    /// already null.
    /// </summary>
    private static void ClearLink(GameObjectData item, Guid? outerAsset)
    {
        if (item.PrefabAsset == outerAsset) { item.PrefabAsset = item.PrefabSource = null; }
        if (item.Transform.PrefabAsset == outerAsset) { item.Transform.PrefabAsset = item.Transform.PrefabSource = null; }
        foreach (var component in item.Components)
            if (component.PrefabAsset == outerAsset) { component.PrefabAsset = component.PrefabSource = null; }
    }
    /// <summary>
    /// The document is validated before the PrefabAsset is built, and the asset's Id and name are
    /// copied from it.
    /// </summary>
    internal static PrefabAsset CreateAsset(PrefabAssetData document, string sourcePath)
    {
        AssetDataValidation.ValidatePrefab(document);
        return new PrefabAsset(document, sourcePath) { Id = document.Id, name = document.Name };
    }
    internal static Guid? TryReadAssetId(string path) => Codec.ReadAssetId(path);
}

internal static class PrefabResolver
{
    private static IPrefabResolutionBackend Backend =>
        RuntimeServiceContributions.GetDefault<IPrefabResolutionBackend>()
        ?? throw new InvalidOperationException(
            "No source prefab resolver is registered. Supply compiled prefab data or register a resolver.");

    /// <summary>
    /// Data with no base prefab and no nested instances is portable: it is cloned and validated
    /// here without a backend. Any other data needs the resolution backend.
    /// </summary>
    internal static PrefabAssetData Resolve(PrefabAsset asset)
    {
        var portableData = asset.Data.BasePrefab is null && asset.Data.Instances.Count == 0;
        if (!portableData) return Backend.Resolve(asset).Data;
        var document = AssetSnapshotClone.Clone(asset.Data);
        AssetDataValidation.ValidatePrefab(document);
        return document;
    }
    internal static PrefabAsset Load(string reference) => Backend.Load(reference);
    /// <summary>
    /// The backend is optional here. Without one, the reference is "guid:" plus the guid, or the
    /// asset path when the guid is empty.
    /// </summary>
    internal static string Reference(PrefabAsset asset) => RuntimeServiceContributions.GetDefault<IPrefabResolutionBackend>()?.Reference(asset)
        ?? (string.IsNullOrEmpty(asset.guid) ? asset.assetPath : "guid:" + asset.guid);
    /// <summary>
    /// Baseline, current and source lists are wrapped for a three-way merge by the backend.
    /// </summary>
    internal static List<GameObjectData> Merge(IReadOnlyList<GameObjectData> baseline, IReadOnlyList<GameObjectData> current, IReadOnlyList<GameObjectData> source) =>
        Backend.Merge(new SerializedHierarchy(baseline), new SerializedHierarchy(current), new SerializedHierarchy(source)).Data;

    internal static void ResolveReferences(List<GameObjectData> objects, List<PrefabReferenceData> references)
    {
        // With no references, no backend is needed and none is looked up.
        if (references.Count > 0)
            Backend.ResolveReferences(new SerializedHierarchy(objects), new PrefabReferenceSet(references));
    }

    /// <summary>
    /// The source root must already map to reference.Root, or the data is rejected. Source ids
    /// without a mapping get a derived id that is written back into reference.ObjectIds, so the
    /// caller's reference is changed. Objects are then cloned into the instance's id space, and
    /// nested references are remapped.
    /// </summary>
    internal static PrefabAssetData Map(PrefabAssetData source, PrefabReferenceData reference, bool connected)
    {
        if (!reference.ObjectIds.TryGetValue(source.Root, out var mapped) || mapped != reference.Root) throw new InvalidDataException("Prefab reference has an invalid root identity map.");
        foreach (var id in Ids(source.GameObjects)) if (!reference.ObjectIds.ContainsKey(id)) reference.ObjectIds[id] = DerivedId(reference.Root, id);
        return new PrefabAssetData
        {
            Id = source.Id,
            Name = source.Name,
            Root = reference.Root,
            GameObjects = source.GameObjects.Select(item => PrefabAssetOperations.CloneForInstance(item, source.Id, reference.ObjectIds, connected)).ToList(),
            Instances = source.Instances.Select(item => RemapReference(item, reference.ObjectIds)).ToList()
        };
    }
    /// <summary>
    /// Builds a new reference with a fresh ObjectIds dictionary and Baseline list. Any id not found
    /// in ids keeps its value, so a partial map leaves those ids as they were.
    /// </summary>
    internal static PrefabReferenceData RemapReference(PrefabReferenceData reference, IReadOnlyDictionary<Guid, Guid> ids) =>
        new()
        {
            Asset = reference.Asset,
            Root = ids.GetValueOrDefault(reference.Root, reference.Root),
            ObjectIds = reference.ObjectIds.ToDictionary(static pair => pair.Key, pair => ids.GetValueOrDefault(pair.Value, pair.Value)),
            Baseline = reference.Baseline.Select(item => PrefabAssetOperations.Remap(item, ids)).ToList()
        };

    /// <summary>
    /// These three methods pass straight through to PrefabHierarchyTopology.
    /// </summary>
    internal static IEnumerable<Guid> Ids(IEnumerable<GameObjectData> objects)
    {
        return PrefabHierarchyTopology.Ids(objects);
    }

    internal static List<GameObjectData> Reachable(IEnumerable<GameObjectData> objects, Guid root)
    {
        return PrefabHierarchyTopology.Reachable(objects, root);
    }

    internal static int Depth(Guid root, List<GameObjectData> objects)
    {
        return PrefabHierarchyTopology.Depth(root, objects);
    }

    private static Guid DerivedId(Guid instance, Guid source)
    {
        // 32 bytes: the instance guid fills bytes 0 to 15 and the source guid fills bytes 16 to
        // 31.
        Span<byte> bytes = stackalloc byte[32];
        instance.TryWriteBytes(bytes);
        source.TryWriteBytes(bytes[16..]);
        Span<byte> hash = stackalloc byte[32];
        System.Security.Cryptography.SHA256.HashData(bytes, hash);
        // The first 16 bytes of the SHA-256 hash become the guid. The same instance and source
        // pair always gives the same id, so repeated mapping stays stable.
        return new Guid(hash[..16].ToArray());
    }
}
/// <summary>
/// default(SceneLoadData) has a null Document; RequireDocument rejects that value.
/// </summary>
public readonly struct SceneLoadData
{
    internal readonly SceneAssetData Document;
    internal SceneLoadData(SceneAssetData document) => Document = document;
}

/// <summary>Two-phase scene loading: inspect first, restore later.</summary>
public static class SceneAssetLoading
{
    public static Scene LoadSource(string path, IServiceProvider? services = null) => SceneAssetSerialization.Load(path, services);
    /// <summary>
    /// Only decodes the bytes. No Scene is built until Restore or RestoreAsync is called with the
    /// result.
    /// </summary>
    public static SceneLoadData ReadData(ReadOnlySpan<byte> bytes) => new(SceneRuntimeDataSerializer.Deserialize(bytes));
    public static Scene Restore(SceneLoadData data, IServiceProvider? services = null) => SceneAssetSerialization.Restore(RequireDocument(data), services, true, null, null);
    /// <summary>
    /// The overloads that take a resource provider reject null; the other overloads pass null
    /// instead.
    /// </summary>
    public static Scene Restore(SceneLoadData data, IServiceProvider? services, IResourceObjectProvider resources)
    {
        ArgumentNullException.ThrowIfNull(resources);
        return SceneAssetSerialization.Restore(RequireDocument(data), services, true, null, resources);
    }
    public static BTask<Scene> RestoreAsync(SceneLoadData data, IServiceProvider? services, AsyncLoadContext context) => SceneAssetSerialization.RestoreAsync(RequireDocument(data), services, context, true, null, null);
    public static BTask<Scene> RestoreAsync(SceneLoadData data, IServiceProvider? services, AsyncLoadContext context, IResourceObjectProvider resources)
    {
        ArgumentNullException.ThrowIfNull(resources);
        return SceneAssetSerialization.RestoreAsync(RequireDocument(data), services, context, true, null, resources);
    }
    /// <summary>
    /// Catches a SceneLoadData that never came from ReadData, such as a default value.
    /// </summary>
    private static SceneAssetData RequireDocument(SceneLoadData data) =>
        data.Document ?? throw new ArgumentException("Scene input must be read before it can be restored.", nameof(data));
}
