/*
 * Provides the entry points for asset decoding, most of which check their arguments for null and
 * then hand off to RuntimeAssetCodecRegistry. Decode tries a registered decoder first. If none
 * succeeds, it turns the bytes into text and falls back to DecodeFundamental. DecodeFundamental
 * picks a builtin deserializer from the exact asset type, or from a ".asset.yaml" address suffix.
 * Artifact path lookup goes to whatever IAssetArtifactResolver is registered as the default
 * runtime service.
 */
namespace MelreTra;

/// <summary>
/// Builtin and registered asset decoding.
/// </summary>
public static class RuntimeAssetDecoding
{
    public static bool HasPreparedDecoder(Type assetType)
    {
        ArgumentNullException.ThrowIfNull(assetType);
        return RuntimeAssetCodecRegistry.HasPreparedDecoder(assetType);
    }
    public static bool HasFileLoader(Type assetType)
    {
        ArgumentNullException.ThrowIfNull(assetType);
        return RuntimeAssetCodecRegistry.HasFileLoader(assetType);
    }
    public static BAsset LoadFile(string path, Type assetType)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(assetType);
        return RuntimeAssetCodecRegistry.LoadFile(path, assetType);
    }
    /// <summary>
    /// Yields null when no default resolver is registered, because of the null-conditional call.
    /// </summary>
    public static string? ResolveArtifactPath(string path, Type assetType) => DependencyInjection.RuntimeServiceContributions.GetDefault<IAssetArtifactResolver>()?.Resolve(path, assetType);
    public static bool HasDecoder(Type assetType)
    {
        ArgumentNullException.ThrowIfNull(assetType);
        return RuntimeAssetCodecRegistry.HasDecoder(assetType);
    }

    public static bool TryDecodeRegistered(ReadOnlyMemory<byte> bytes, string sourcePath, Type assetType, out BAsset asset)
    {
        ArgumentNullException.ThrowIfNull(assetType);
        ArgumentNullException.ThrowIfNull(sourcePath);
        return RuntimeAssetCodecRegistry.TryDecode(bytes, sourcePath, assetType, out asset);
    }

    public static BTask<BAsset> DecodeRegisteredAsync(ReadOnlyMemory<byte> bytes, string sourcePath, Type assetType, AsyncLoadContext context)
    {
        ArgumentNullException.ThrowIfNull(assetType); ArgumentNullException.ThrowIfNull(sourcePath); ArgumentNullException.ThrowIfNull(context);
        // Passes a null commit gate to the registry; the overload below refuses a null gate and
        // forwards the caller's one instead.
        return RuntimeAssetCodecRegistry.DecodeAsync(bytes, sourcePath, assetType, context, null);
    }

    public static BTask<BAsset> DecodeRegisteredAsync(ReadOnlyMemory<byte> bytes, string sourcePath, Type assetType, AsyncLoadContext context, Func<Func<BAsset>, BAsset> commitGate)
    {
        ArgumentNullException.ThrowIfNull(assetType); ArgumentNullException.ThrowIfNull(sourcePath); ArgumentNullException.ThrowIfNull(context); ArgumentNullException.ThrowIfNull(commitGate);
        return RuntimeAssetCodecRegistry.DecodeAsync(bytes, sourcePath, assetType, context, commitGate);
    }

    public static string DecodeText(ReadOnlySpan<byte> bytes) => TextAsset.Decode(bytes);
    public static string DecodeText(byte[] bytes) => TextAsset.Decode(bytes);

    public static BAsset Decode(ReadOnlyMemory<byte> bytes, string sourcePath, Type assetType, string? logicalAddress = null)
    {
        ArgumentNullException.ThrowIfNull(assetType);
        ArgumentNullException.ThrowIfNull(sourcePath);
        // Rejects non-BAsset and abstract types before any decoder runs, so an unusable type fails
        // as an argument error rather than as a decoding error.
        if (!typeof(BAsset).IsAssignableFrom(assetType) || assetType.IsAbstract) throw new ArgumentException("A concrete BAsset type is required.", nameof(assetType));
        // A registered decoder takes precedence over all builtin handling, even for PrefabAsset,
        // Scene or TextAsset.
        if (TryDecodeRegistered(bytes, sourcePath, assetType, out var registered))
            return registered;
        // Only this fallback receives logicalAddress; the registered path never sees it.
        return DecodeFundamental(DecodeText(bytes.Span), sourcePath, assetType, logicalAddress);
    }

    public static BAsset DecodeFundamental(string text, string sourcePath, Type assetType,
        string? logicalAddress = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(sourcePath);
        ArgumentNullException.ThrowIfNull(assetType);
        if (!typeof(BAsset).IsAssignableFrom(assetType) || assetType.IsAbstract)
            throw new ArgumentException("A concrete BAsset type is required.", nameof(assetType));

        // These checks compare types exactly, so a subclass of PrefabAsset, Scene or TextAsset
        // skips them and falls through to the YAML paths.
        if (assetType == typeof(PrefabAsset))
            return MelreTra.Serialization.PrefabAssetSerialization.Deserialize(text, sourcePath);
        if (assetType == typeof(Scene))
            return MelreTra.Serialization.SceneAssetSerialization.Deserialize(text, sourcePath: null);
        if (assetType == typeof(TextAsset))
            return new TextAsset(text, sourcePath);

        // logicalAddress overrides sourcePath for this case-insensitive suffix test. For example,
        // sourcePath "cache/01.bin" with logicalAddress "Items/Sword.Asset.YAML" takes the managed
        // branch.
        if ((logicalAddress ?? sourcePath).EndsWith(
                ".asset.yaml",
                StringComparison.OrdinalIgnoreCase))
        {
            var managedData = YamlUtility.Deserialize<MelreTra.Serialization.ManagedAssetData>(text, false);
            // The YAML names the concrete type it stores; a name that resolves to no loaded type
            // throws InvalidDataException.
            var managedType = RuntimeTypeCache.ResolveSerializedType(managedData.TypeName)
                ?? throw new InvalidDataException(
                    $"Managed asset type '{managedData.TypeName}' is not loaded.");
            // The stored type may be assetType or any type assignable to it, so a derived asset
            // satisfies a request for its base.
            if (!assetType.IsAssignableFrom(managedType))
                throw new InvalidDataException(
                    $"Managed asset contains {managedType.FullName}, expected {assetType.FullName}.");
            return (MelreTra.Serialization.ManagedAssetDataOperations.Create(
                managedData, managedType) as BAsset)!;
        }

        // Any other text is deserialized directly as the requested asset type.
        return (YamlUtility.Deserialize(text, assetType, false) as BAsset)!;
    }
}
