/*
 * Converts prefabs between PrefabAsset, text and files, and can serialize or save straight from a
 * root GameObject with an optional asset GUID.
 */
namespace MelreTra;

public interface IPrefabDocumentCodec
{
    PrefabAsset Load(string path);
    PrefabAsset Deserialize(string text, string sourcePath);
    string Serialize(PrefabAsset prefab);
    string Serialize(GameObject root, Guid? assetId);
    void Save(PrefabAsset prefab, string path);
    PrefabAsset Save(GameObject root, string path, Guid? assetId);
    Guid? ReadAssetId(string path);
}
