/*
 * Wraps one prefab data object in a snapshot value and converts it between YAML, live GameObject
 * hierarchies, resolver output and PrefabAsset instances. The static factories build snapshots,
 * and the instance members read, replace parts of, validate, serialize or turn that data into an
 * asset. The transient flag set at construction travels with the snapshot and becomes the asset's
 * IsRuntimeOnly in CreateAsset. Copies of a snapshot share the same data object, so SetObjects and
 * SetBase are seen through every copy. SceneAssetDocuments does the YAML round trip for whole
 * scenes.
 */
namespace MelreTra.Serialization;

public readonly struct PrefabDocumentSnapshot
{
    private readonly PrefabAssetData? _document;
    private readonly bool _transient;

    /// <summary>
    /// A default-constructed snapshot has a null document, so every member that goes through Data
    /// throws this message instead of a null reference error.
    /// </summary>
    internal PrefabAssetData Data => _document ??
                                     throw new InvalidOperationException(
                                         "The prefab document is uninitialized.");

    internal PrefabDocumentSnapshot(PrefabAssetData document,
        bool transient = false)
    {
        _document = document;
        // Only Capture and CopyFrom pass a transient value; Parse, Resolve and Map leave it false.
        _transient = transient;
    }

    public Guid Id => Data.Id;
    public Guid Root => Data.Root;
    /// <summary>
    /// Objects and References are new wrappers over the current lists on each access, so they
    /// reflect any later SetObjects call.
    /// </summary>
    public SerializedHierarchy Objects => new(Data.GameObjects);
    public PrefabReferenceSet References => new(Data.Instances);
    public PrefabReferenceSnapshot? BaseReference =>
        Data.BasePrefab is null
            ? null
            : new PrefabReferenceSnapshot(Data.BasePrefab);

    /// <summary>
    /// The struct is readonly, but Data is a reference, so this write changes the shared document
    /// rather than a copy.
    /// </summary>
    public void SetObjects(SerializedHierarchy objects)
    {
        Data.GameObjects = objects.Data;
    }

    public void SetBase(PrefabReferenceSnapshot reference)
    {
        Data.BasePrefab = reference.Data;
    }

    public void Validate()
    {
        AssetDataValidation.ValidatePrefab(Data);
    }

    public string ToYaml()
    {
        return YamlUtility.Serialize(Data);
    }

    public static string SerializeAsset(PrefabAsset asset)
    {
        ArgumentNullException.ThrowIfNull(asset);
        // Destroyed assets are rejected before their Data is read.
        ObjectDisposedException.ThrowIf(asset.isDestroyed, asset);
        return YamlUtility.Serialize(asset.Data);
    }

    /// <summary>
    /// The asset is built from the result of AssetSnapshotClone.Clone, not from Data itself, and
    /// then takes the snapshot's transient flag as IsRuntimeOnly.
    /// </summary>
    public PrefabAsset CreateAsset(string sourcePath)
    {
        var asset = PrefabAssetSerialization.CreateAsset(
            AssetSnapshotClone.Clone(Data), sourcePath);
        asset.IsRuntimeOnly = _transient;
        return asset;
    }

    public static PrefabDocumentSnapshot Parse(string yaml)
    {
        return new PrefabDocumentSnapshot(
            YamlUtility.Deserialize<PrefabAssetData>(yaml));
    }

    /// <summary>
    /// Goes straight from YAML to an asset without a snapshot; IsRuntimeOnly is not set here.
    /// </summary>
    public static PrefabAsset ParseAsset(string yaml, string sourcePath = "")
    {
        return PrefabAssetSerialization.CreateAsset(
            YamlUtility.Deserialize<PrefabAssetData>(yaml), sourcePath);
    }

    public static PrefabAsset LoadSource(string path)
    {
        return PrefabAssetSerialization.Load(path);
    }

    public static PrefabDocumentSnapshot Capture(GameObject root,
        Guid? assetId = null)
    {
        var capturedDocument = PrefabAssetSerialization.Capture(root, assetId);
        // && binds tighter than ||, so the result is true when the root is runtime-only, or when
        // it has a scene that is runtime-only or running. For example, a root that is not
        // runtime-only but sits in a running scene gives true, and a root with no scene that is
        // not runtime-only gives false.
        var transient = root.IsRuntimeOnly || root.SceneUnchecked is
        {
        } scene && (scene.IsRuntimeOnly || SceneRuntime.IsRunningScene(scene));
        return new PrefabDocumentSnapshot(capturedDocument, transient);
    }

    public static PrefabDocumentSnapshot CopyFrom(PrefabAsset asset)
    {
        ArgumentNullException.ThrowIfNull(asset);
        ObjectDisposedException.ThrowIf(asset.isDestroyed, asset);
        return new PrefabDocumentSnapshot(
            AssetSnapshotClone.Clone(asset.Data), asset.IsRuntimeOnly);
    }

    public static PrefabDocumentSnapshot Resolve(PrefabAsset asset)
    {
        return new PrefabDocumentSnapshot(PrefabResolver.Resolve(asset));
    }

    public static PrefabDocumentSnapshot Map(PrefabDocumentSnapshot source,
        PrefabReferenceSnapshot reference, bool connected)
    {
        return new PrefabDocumentSnapshot(
            PrefabResolver.Map(source.Data, reference.Data, connected));
    }

    public static Dictionary<Guid, Guid> CaptureIdMap(GameObject root)
    {
        return PrefabAssetSerialization.CaptureIdMap(root);
    }

    /// <summary>
    /// Reads the ids from the root's PrefabInstance and copies them into a new dictionary, so later
    /// edits by the caller leave the instance's map unchanged. It throws if the root has no
    /// PrefabInstance.
    /// </summary>
    public static Dictionary<Guid, Guid> CaptureConnectionMap(GameObject root)
    {
        ArgumentNullException.ThrowIfNull(root);
        var reference = root.PrefabInstance ??
                        throw new InvalidOperationException(
                            "Create a variant from a connected prefab instance or loaded prefab contents.");
        return new Dictionary<Guid, Guid>(reference.ObjectIds);
    }
}

public static class SceneAssetDocuments
{
    public static Scene Parse(string yaml, IServiceProvider? services = null)
    {
        // useResolvedId is true for every scene parsed through this entry point.
        return SceneAssetSerialization.Restore(
            YamlUtility.Deserialize<SceneAssetData>(yaml), services,
            useResolvedId: true);
    }

    public static string Serialize(Scene scene)
    {
        return YamlUtility.Serialize(SceneAssetSerialization.Capture(scene));
    }
}
