/*
 * Resolves prefab assets to snapshots, converts between assets and string references, and merges
 * baseline, current and source hierarchies into one.
 */
namespace MelreTra.Serialization;

public interface IPrefabResolutionBackend
{
    PrefabDocumentSnapshot Resolve(
        PrefabAsset asset);

    PrefabAsset Load(
        string reference);

    string Reference(
        PrefabAsset asset);

    void ResolveReferences(
        SerializedHierarchy objects,
        PrefabReferenceSet references);

    SerializedHierarchy Merge(
        SerializedHierarchy baseline,
        SerializedHierarchy current,
        SerializedHierarchy source);
}
