/*
 * Saves a root GameObject as a prefab variant at a path, with an optional asset id.
 */
namespace MelreTra.Serialization;

public interface IPrefabAuthoringBackend
{
    PrefabAsset SaveVariant(GameObject root, PrefabAsset basePrefab, string path, Guid? assetId);
}
