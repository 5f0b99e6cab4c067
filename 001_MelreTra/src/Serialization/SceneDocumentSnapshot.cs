using System;

namespace MelreTra.Serialization;

/// <summary>
/// Immutable raw runtime snapshot of scene YAML.
/// This public surface intentionally does not expose internal document models.
/// </summary>
public readonly struct SceneDocumentSnapshot
{
    readonly SceneAssetData _document;

    /// <summary>
    /// A default snapshot has no document, so every member throws a clear error instead of a null
    /// dereference.
    /// </summary>
    SceneAssetData Data => _document ??
        throw new InvalidOperationException("The scene document is uninitialized.");

    SceneDocumentSnapshot(SceneAssetData document) => _document = document;

    /// <summary>
    /// Scene identifier.
    /// </summary>
    public Guid Id => Data.Id;

    /// <summary>
    /// Scene name.
    /// </summary>
    public string Name => Data.Name;

    /// <summary>
    /// Read-only view of the serialized object hierarchy.
    /// </summary>
    public SerializedHierarchy Objects => new(Data.GameObjects);

    /// <summary>
    /// Read-only prefab references of the serialized scene.
    /// </summary>
    public PrefabReferenceSet References => new(Data.PrefabInstances);

    /// <summary>
    /// Serializes the snapshot to scene YAML.
    /// </summary>
    public string ToYaml() => YamlUtility.Serialize(Data);

    /// <summary>
    /// Parses scene YAML without exposing the internal document model.
    /// </summary>
    public static SceneDocumentSnapshot Parse(string yaml)
        => new(YamlUtility.Deserialize<SceneAssetData>(yaml, false));
}
