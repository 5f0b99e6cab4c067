namespace MelreTra;

/// <summary>Central runtime coordination point for asset references.</summary>
public static class RuntimeAssetReferences
{
    /// <summary>
    /// These forwarders add no checks of their own; argument handling is whatever the delegated
    /// loader or path helper does.
    /// </summary>
    public static string ResolvePath(string path) => AssetReferencePath.Resolve(path);
    public static string ToReferencePath(string path) => AssetReferencePath.ToReference(path);

    public static Guid ResolveIdentity(string path, Type assetType)
        => BAssetReferenceLoader.ResolveIdentity(path, assetType);

    public static string ResolveGuidPath(Guid guid)
        => BAssetReferenceLoader.ResolveGuidPath(guid);

    public static string CanonicalPath(string path) => BAssetReferenceLoader.CanonicalPath(path);

    public static bool TryParseSubAssetReference(string reference, out string path, out long localIdentifier)
        => BAssetReferenceLoader.TryParseSubAssetReference(reference, out path, out localIdentifier);

    public static AssetReferenceMetadata ReadSubAssetMetadata(string metadataPath)
        => BAssetReferenceLoader.ReadSubAssetMeta(metadataPath);

    public static bool TryReadMetadata(string path, out AssetReferenceMetadata metadata)
        => BAssetReferenceLoader.TryReadMeta(path, out metadata);

    /// <summary>Returns whether the asset is a generated member of an owner file.</summary>
    public static bool TryGetSubAssetIdentity(BAsset asset, out Guid ownerId, out long localId)
    {
        ArgumentNullException.ThrowIfNull(asset);
        // An owner-less asset reports Guid.Empty and its own local identifier, so callers must
        // test the return value before using either out value.
        ownerId = asset.parentAssetGuid ?? Guid.Empty;
        localId = asset.localIdentifier;
        return asset.parentAssetGuid is not null;
    }

    /// <summary>Defaults an absent runtime type; a conflicting importer type is rejected earlier.</summary>
    public static void EnsureAssetType(BAsset asset, string assetType)
    {
        ArgumentNullException.ThrowIfNull(asset);
        ArgumentNullException.ThrowIfNull(assetType);
        ObjectDisposedException.ThrowIf(asset.isDestroyed, asset);
        // Only a blank type is filled in; a type already set is kept even when it differs from the
        // argument.
        if (string.IsNullOrWhiteSpace(asset.assetType)) asset.assetType = assetType;
    }

    /// <summary>Binds a durable address without changing raw source, artifact, or metadata storage.</summary>
    public static void BindReference(BAsset asset, string address, string sourcePath = null)
    {
        ArgumentNullException.ThrowIfNull(asset);
        ArgumentNullException.ThrowIfNull(address);
        ObjectDisposedException.ThrowIf(asset.isDestroyed, asset);
        asset.BindAssetReference(address);
        if (sourcePath is not null) asset.sourcePath = sourcePath;
    }

    /// <summary>
    /// Binds an addressable asset with independent identity, source, and artifact paths.
    /// Path validation and normalization occur in the master identity table.
    /// </summary>
    public static void BindSource(BAsset asset, string address, string sourcePath, string artifactPath,
                                  Guid id, string assetType)
    {
        ArgumentNullException.ThrowIfNull(asset);
        // Unlike BindReference, the destroyed check runs before the remaining null checks, so a
        // destroyed asset with a null address throws ObjectDisposedException.
        ObjectDisposedException.ThrowIf(asset.isDestroyed, asset);
        ArgumentNullException.ThrowIfNull(address);
        ArgumentNullException.ThrowIfNull(sourcePath);
        ArgumentNullException.ThrowIfNull(artifactPath);
        ArgumentNullException.ThrowIfNull(assetType);
        // The GUID is passed through unchecked here, so Guid.Empty reaches BindAssetFile; only
        // Bind rejects it.
        asset.BindAssetFile(address, sourcePath, artifactPath, id, assetType);
    }

    /// <summary>Binds an owner-relative generated sub-resource identity and marks it durable.</summary>
    public static void BindSubAsset(BAsset asset, string ownerAddress, Guid ownerId, long localId,
                                    Guid objectId, string defaultAssetType = null)
    {
        ArgumentNullException.ThrowIfNull(asset);
        ObjectDisposedException.ThrowIf(asset.isDestroyed, asset);
        ArgumentNullException.ThrowIfNull(ownerAddress);
        asset.BindSubAssetReference(ownerAddress, ownerId, localId, objectId);
        // A null default leaves a blank type blank, and an existing type is never overwritten.
        if (string.IsNullOrWhiteSpace(asset.assetType) && defaultAssetType is not null)
            asset.assetType = defaultAssetType;
    }

    /// <summary>
    /// Returns true for objects and containing scene objects owned by the mutable runtime playmode.
    /// </summary>
    public static bool IsTransient(BObject value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // A GameObject counts as transient through its scene too, so an object inside a running or
        // runtime-only scene is transient even when not flagged itself.
        return value.IsRuntimeOnly ||
               value is Scene scene && SceneRuntime.IsRunningScene(scene) ||
               value is GameObject gameObject &&
               gameObject.SceneUnchecked is { } sceneOwner &&
               (sceneOwner.IsRuntimeOnly || SceneRuntime.IsRunningScene(sceneOwner));
    }

    /// <summary>Assigns a scene's loader identity; it is storage metadata, not an asset-root claim.</summary>
    public static void BindScenePath(Scene scene, string path)
    {
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(path);
        ObjectDisposedException.ThrowIf(scene.isDestroyed, scene);
        scene.path = path;
    }

    /// <summary>Binds one validated address and its immutable GUID identity. This is the UI/tool entrypoint.</summary>
    public static void Bind(BAsset asset, in RuntimeResourceMetadata metadata)
    {
        ArgumentNullException.ThrowIfNull(asset);
        ObjectDisposedException.ThrowIf(asset.isDestroyed, asset);
        // This check covers a null, empty or whitespace-only address before identity validation.
        ArgumentException.ThrowIfNullOrWhiteSpace(metadata.Address);
        // Local identifier 0 means a top-level asset and needs no owner; any positive value is a
        // sub-asset and needs both owner GUID and owner address, and negatives are always
        // rejected.
        if (metadata.Guid == Guid.Empty || metadata.LocalIdentifier < 0 ||
            (metadata.LocalIdentifier > 0 && (metadata.OwnerGuid == Guid.Empty ||
                                              string.IsNullOrWhiteSpace(metadata.OwnerAddress))))
            throw new ArgumentException(
                "Resource identity must contain a valid GUID and owner for a sub-asset.", nameof(metadata));
        // A sub-asset is filed under its owner's address with empty source and artifact paths, and
        // only then is the owner-relative identity bound on top.
        asset.BindAssetFile(metadata.LocalIdentifier > 0 ? metadata.OwnerAddress : metadata.Address,
                            string.Empty, string.Empty, metadata.Guid, metadata.AssetType);
        if (metadata.LocalIdentifier > 0)
            asset.BindSubAssetReference(metadata.OwnerAddress, metadata.OwnerGuid, metadata.LocalIdentifier,
                                        metadata.Guid);
        // Scenes also record the requested address as their loader path, which for a sub-asset
        // differs from the owner address bound above.
        if (asset is Scene scene) scene.path = metadata.Address;
    }

    /// <summary>Validates a relative path only; physical placement never changes identity.</summary>
    public static void ValidateOptionalRelativePath(string path, string fieldName)
        => Serialization.AssetDataValidation.ValidateOptionalRelativePath(path, fieldName);
}
