/*
 * Wraps a PrefabAssetData document as an asset and exposes its id, variant base and object and
 * component counts. The counts resolve the prefab through PrefabResolver on every read.
 * Instantiate rejects destroyed assets and then delegates to PrefabAssetOperations.
 */
using MelreTra.Serialization;

namespace MelreTra;

public sealed class PrefabAsset : BAsset
{
    private readonly PrefabAssetData _data;
    internal PrefabAssetData Data => _data;
    internal PrefabAssetData DataUnchecked => _data;

    internal PrefabAsset(PrefabAssetData document, string sourcePath)
    {
        // A null document throws, while a null source path is stored as empty.
        _data = document ?? throw new ArgumentNullException(nameof(document));
        assetPath = sourcePath ?? string.Empty;
        name = document.Name;
    }

    public Guid assetId => _data.Id;
    public bool isVariant => _data.BasePrefab is not null;
    public string basePrefab => _data.BasePrefab?.Asset ?? string.Empty;
    public int objectCount => PrefabResolver.Resolve(this).GameObjects.Count;
    public int componentCount => CountComponents(PrefabResolver.Resolve(this).GameObjects);

    public GameObject Instantiate(Scene scene, Transform? parent = null)
    {
        ThrowIfDestroyed();
        return PrefabAssetOperations.Instantiate(this, scene, parent, true);
    }

    [SkipLoopGuard]
    internal static int CountComponents(IEnumerable<GameObjectData> source)
    {
        ArgumentNullException.ThrowIfNull(source);
        int total = 0;
        // checked makes overflow of the total throw OverflowException instead of wrapping.
        foreach (var item in source) checked { total += Count(item); }
        return total;
    }

    /// <summary>
    /// Each object adds one for itself plus its components; two objects with 3 and 0 components
    /// give 4 + 1 = 5.
    /// </summary>
    internal static int Count(GameObjectData item) => item.Components.Count + 1;
}
