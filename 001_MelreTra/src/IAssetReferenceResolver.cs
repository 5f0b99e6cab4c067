/*
 * Contract for loading assets by path, GUID, or path plus local identifier, with an async prepared
 * load beside a CanPrepareAsync check; other members invalidate, unload, prune or clear, map GUIDs
 * and paths to each other, and read metadata.
 */
namespace MelreTra;

public interface IAssetReferenceResolver
{
    long Generation { get; }
    BAsset Load(string path, Type type);
    bool CanPrepareAsync(Type type);
    BTask<BAsset> LoadPreparedAsync(string path, Type type, AsyncLoadContext context);
    BAsset LoadByGuid(string guid, Type type);
    BAsset LoadSubAsset(string path, long localIdentifier, Type type);
    void Invalidate(string path);
    void Unload(BObject target);
    void PruneMissingFiles();
    void Clear();
    string ResolveGuidPath(Guid guid);
    Guid ResolveIdentity(string path, Type type);
    bool TryReadMetadata(string path, out AssetReferenceMetadata metadata);
    AssetReferenceMetadata ReadSubAssetMetadata(string metadataPath);
}
