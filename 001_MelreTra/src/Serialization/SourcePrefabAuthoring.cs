/*
 * Saves a scene GameObject as a prefab variant whose objects are stored against a baseline from
 * the fully resolved base prefab. The asset id is the one passed in, or else the id already stored
 * at path, so re-saving keeps it. Otherwise a new Guid is used.
 */
using MelreTra.DependencyInjection;
namespace MelreTra.Serialization;

/// <summary>Creates source prefab variants.</summary>
internal static class SourcePrefabAuthoring
{
    /// <summary>Saves the given object as a variant of a base prefab.</summary>
    internal static PrefabAsset SaveVariant(GameObject root, PrefabAsset basePrefab, string path, Guid? assetId = null)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(basePrefab);
        if (RuntimeAssetReferences.IsTransient(root)) throw new InvalidOperationException("Runtime prefab instances cannot be saved as variants.");
        var codec = RuntimeServiceContributions.GetDefault<IPrefabDocumentCodec>() ?? throw new InvalidOperationException("No prefab document codec is registered.");
        var snapshot = PrefabDocumentSnapshot.Capture(root, assetId ?? codec.ReadAssetId(path) ?? Guid.NewGuid());
        // Checked after the id is chosen, so saving onto the base prefab's own file is also
        // refused, because that file's stored id is the base id.
        if (snapshot.Id == basePrefab.assetId) throw new InvalidOperationException("A variant cannot replace its base prefab.");
        var baseSnapshot = PrefabDocumentSnapshot.Resolve(basePrefab);
        var capturedBaseIds = PrefabDocumentSnapshot.CaptureIdMap(root);
        var nestedConnections = PrefabDocumentSnapshot.CaptureConnectionMap(root);
        var nestedBaseIds = new Dictionary<Guid, Guid>(nestedConnections.Count);
        // Each nested connection value is translated through the captured id map where an entry
        // exists and is kept unchanged otherwise.
        foreach (var pair in nestedConnections) nestedBaseIds.Add(pair.Key, capturedBaseIds.GetValueOrDefault(pair.Value, pair.Value));
        // When no resolution backend is registered, the reference falls back to a guid: form, or
        // to the asset path if the base has no guid.
        var basePath = RuntimeServiceContributions.GetDefault<IPrefabResolutionBackend>()?.Reference(basePrefab) ?? (!string.IsNullOrEmpty(basePrefab.guid) ? "guid:" + basePrefab.guid : basePrefab.assetPath);
        var baseline = PrefabReferenceSnapshot.Create(basePath, snapshot.Root, nestedBaseIds);
        baseline.SetBaseline(PrefabDocumentSnapshot.Map(baseSnapshot, baseline, false).Objects);
        snapshot.SetBase(baseline);
        var asset = snapshot.CreateAsset(path);
        codec.Save(asset, path);
        BAsset.Invalidate(path);
        return asset;
    }
}
