namespace MelreTra;

/// <summary>Base of every engine object: assets, scenes, game objects and components.</summary>
public class BObject
{
    public string name { get; set; } = string.Empty;
    public HideFlags hideFlags { get; set; }
    /// <summary>Identity that scene and prefab documents refer to.</summary>
    public Guid Id { get; internal set; } = Guid.NewGuid();
    public bool isDestroyed { get; private set; }
    /// <summary>True for objects made by play mode, which are never written back to a document.</summary>
    public bool IsRuntimeOnly { get; set; }
    /// <summary>The prefab asset this object was instantiated from, if any.</summary>
    public Guid? PrefabAssetId { get; internal set; }
    /// <summary>The object's id inside that prefab asset.</summary>
    public Guid? PrefabSourceId { get; internal set; }

    /// <summary>
    /// Destroys the object at once. An asset bound to a file is only destroyed when
    /// <paramref name="allowDestroyingAssets"/> is set.
    /// </summary>
    public static void DestroyImmediate(BObject obj, bool allowDestroyingAssets = false)
    {
        ArgumentNullException.ThrowIfNull(obj);
        if (obj.isDestroyed) return;
        if (!allowDestroyingAssets && obj is BAsset { assetPath.Length: > 0 } and not Scene)
            throw new InvalidOperationException($"Destroying the asset '{obj.name}' requires allowDestroyingAssets.");
        obj.isDestroyed = true;
        obj.OnDestroy();
    }

    /// <summary>Releases what the object owns; runs once, after it is marked destroyed.</summary>
    private protected virtual void OnDestroy()
    {
    }

    protected internal void ThrowIfDestroyed() => ObjectDisposedException.ThrowIf(isDestroyed, this);

    public override string ToString() => $"{name} ({GetType().Name})";
}

/// <summary>An engine object with an asset identity: its address, source file and GUID.</summary>
public class BAsset : BObject
{
    /// <summary>The address the asset is loaded and referenced by.</summary>
    public string assetPath { get; set; } = string.Empty;
    /// <summary>The asset's GUID text, empty when it has none.</summary>
    public string guid { get; private set; } = string.Empty;
    public string sourcePath { get; set; } = string.Empty;
    public string artifactPath { get; private set; } = string.Empty;
    public string assetType { get; set; } = string.Empty;
    /// <summary>The owner's GUID for a generated sub-asset.</summary>
    public Guid? parentAssetGuid { get; private set; }
    /// <summary>The sub-asset's id inside its owner; 0 for a top-level asset.</summary>
    public long localIdentifier { get; private set; }

    internal void BindAssetReference(string address) => assetPath = address;

    internal void BindAssetFile(string address, string source, string artifact, Guid id, string type)
    {
        assetPath = address;
        sourcePath = source;
        artifactPath = artifact;
        guid = id == Guid.Empty ? string.Empty : id.ToString();
        if (!string.IsNullOrWhiteSpace(type)) assetType = type;
    }

    internal void BindSubAssetReference(string ownerAddress, Guid ownerId, long localId, Guid objectId)
    {
        assetPath = ownerAddress;
        parentAssetGuid = ownerId;
        localIdentifier = localId;
        guid = objectId.ToString();
    }

    /// <summary>Loads the asset at a path, or null when there is none of that type.</summary>
    public static T? Load<T>(string path) where T : BAsset => BAssetReferenceLoader.Load(path, typeof(T)) as T;

    /// <summary>Loads the asset whose metadata carries this GUID, or null.</summary>
    public static T? LoadByGuid<T>(string guid) where T : BAsset => BAssetReferenceLoader.LoadByGuid(guid, typeof(T)) as T;

    /// <summary>Forgets what was loaded from a path, so the next load reads the file again.</summary>
    public static void Invalidate(string path) => BAssetReferenceLoader.Invalidate(path);

    /// <summary>Refuses to save a destroyed asset or one that play mode made.</summary>
    internal void EnsureAssetCanBeSaved()
    {
        ThrowIfDestroyed();
        if (IsRuntimeOnly) throw new InvalidOperationException($"The runtime-only asset '{name}' cannot be saved.");
    }
}
