/*
 * Turns BObject-derived managed assets into versioned YAML documents and back. Capture runs the
 * BAsset save check and the before-serialize callbacks, then records the type name, name, hide
 * flags and component object graph as version 2. Each read path first resolves a Type from the
 * stored TypeName and then calls Create. Create checks the format, accepts versions 1 and 2 and
 * requires a BObject type. Version 1 deserializes the raw Data payload, while version 2 creates an
 * instance and restores its graph. GetSerializedTypeName reads only a small header to find the
 * type name.
 */
namespace MelreTra.Serialization;

internal static class ManagedAssetDataOperations
{
    internal static ManagedAssetData Capture(BObject asset)
    {
        // Only BAsset instances get the save check; other BObject types go straight to the
        // callbacks.
        if (asset is BAsset before)
        {
            before.EnsureAssetCanBeSaved();
        }

        SerializationCallbackUtility.BeforeSerialize(asset);
        return new ManagedAssetData
        {
            Version = 2,
            TypeName = asset.GetType().AssemblyQualifiedName ??
                       asset.GetType().FullName ?? asset.GetType().Name,
            Name = asset.name,
            HideFlags = asset.hideFlags,
            Graph = ComponentObjectGraphSerializer.Capture(asset)
        };
    }

    internal static BObject Create(ManagedAssetData document, Type type)
    {
        // A wrong format, a version such as 0 or 3, or a non-BObject type all fail with the same
        // exception.
        if (document.Format != "MelreTra.ManagedAsset" ||
            document.Version is < 1 or > 2 ||
            !typeof(BObject).IsAssignableFrom(type))
        {
            throw new InvalidDataException(
                "Unsupported managed asset format or type.");
        }

        if (document.Version == 1)
        {
            // Version 1 ignores Name, HideFlags and Graph and relies on a non-null Data payload.
            return (BObject)YamlUtility.Deserialize(document.Data!, type)!;
        }

        // A missing Graph or a type that cannot be created falls through to the "Cannot create"
        // exception below.
        if (document.Graph is not null &&
            RuntimeTypeCache.TryCreateInstance(type, out var created) &&
            created is BObject asset)
        {
            try
            {
                asset.name = document.Name;
                asset.hideFlags = document.HideFlags;
                ComponentObjectGraphSerializer.Restore(asset, document.Graph);
                SerializationCallbackUtility.AfterDeserialize(asset, true);
                return asset;
            }
            catch
            {
                // Destroys the partly restored instance before the bare throw rethrows the
                // original exception.
                BObject.DestroyImmediate(asset, false);
                throw;
            }
        }

        throw new InvalidDataException(
            "Cannot create managed asset '" + type.FullName + "'.");
    }
}

public static class ManagedAssetSerialization
{
    public static string? GetSerializedTypeName(string yaml)
    {
        ArgumentNullException.ThrowIfNull(yaml);
        var header = YamlUtility.Deserialize<SerializedTypeHeader>(yaml);
        // Returns null when the format differs or the type name is empty or whitespace.
        return header.Format == "MelreTra.ManagedAsset" &&
               !string.IsNullOrWhiteSpace(header.TypeName)
            ? header.TypeName
            : null;
    }

    public static Type GetAssetType(string yaml)
    {
        var document = YamlUtility.Deserialize<ManagedAssetData>(yaml);
        // GetAssetType and Deserialize<T> resolve types through BAssetReferenceLoader, while
        // DeserializeObject uses RuntimeTypeCache.ResolveSerializedType.
        return BAssetReferenceLoader.ResolveType(document.TypeName) ??
               throw new InvalidDataException("Managed asset type '" +
                                              document.TypeName +
                                              "' is not loaded.");
    }

    public static string Serialize(BAsset asset)
    {
        // The cast selects the BObject overload, and Capture then applies the BAsset save check.
        return Serialize((BObject)asset);
    }

    public static string Serialize(BObject asset)
    {
        ArgumentNullException.ThrowIfNull(asset);
        return YamlUtility.Serialize(
            ManagedAssetDataOperations.Capture(asset));
    }

    public static BObject DeserializeObject(string yaml)
    {
        var document = YamlUtility.Deserialize<ManagedAssetData>(yaml);
        var type = RuntimeTypeCache.ResolveSerializedType(document.TypeName) ??
                   throw new InvalidDataException(
                       "Managed asset type '" + document.TypeName +
                       "' is not loaded.");
        return ManagedAssetDataOperations.Create(document, type);
    }

    public static T Deserialize<T>(string yaml) where T : BAsset
    {
        var document = YamlUtility.Deserialize<ManagedAssetData>(yaml);
        var type = BAssetReferenceLoader.ResolveType(document.TypeName) ??
                   throw new InvalidDataException("Managed asset type '" +
                                                  document.TypeName +
                                                  "' is not loaded.");
        // Create only checks for BObject, so this narrower check stops a document of another type
        // before any instance is built.
        if (!typeof(T).IsAssignableFrom(type))
        {
            throw new InvalidDataException("Managed asset is not a " +
                                           typeof(T).FullName + ".");
        }

        return (T)ManagedAssetDataOperations.Create(document, type);
    }

    private sealed class SerializedTypeHeader
    {
        /// <summary>
        /// These initial values remain if the deserializer does not set a property.
        /// </summary>
        public string Format { get; set; } = "MelreTra.ManagedAsset";
        public string TypeName { get; set; } = string.Empty;
    }
}
