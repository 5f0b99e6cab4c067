using System.Collections.Generic;
using System.Linq;

namespace MelreTra;

/// <summary>
/// Immutable identity passed to a generalized resource decoder. Carrying a metadata object
/// keeps registry lookups and future cache details out of each codec implementation.
/// </summary>
public readonly record struct RuntimeResourceMetadata(
    string Address, string SourcePathPrefix, string OwnerAddress, Guid Guid,
    Guid OwnerGuid, long LocalIdentifier, string AssetType, string Importer,
    IReadOnlyDictionary<string, string> Settings,
    bool IsSynthetic = false)
{
    /// <summary>
    /// With an empty prefix the address is the source path; otherwise the prefix is concatenated
    /// directly, so "Assets/" + "a.png" gives "Assets/a.png" and any separator must be in the
    /// prefix.
    /// </summary>
    public string SourcePath
        => SourcePathPrefix.Length == 0 ? Address : SourcePathPrefix + Address;
}

/// <summary>
/// One ordered codec batch that produces a resource object from its inert bytes. It owns the
/// shared design-native-then-runtime-source policy, using the extension and metadata in the
/// supplied identity. Built-in, first-party project, and project-local codecs use the same
/// registry; nested project modules remain data unless a host deliberately resolves their code.
/// </summary>
public abstract class RuntimeResourceCodec
{
    public abstract Type ObjectType { get; }

    public abstract bool CanDecode(in RuntimeResourceMetadata metadata);
    public abstract BObject Decode(
        ReadOnlyMemory<byte> bytes, in RuntimeResourceMetadata metadata);

    /// <summary>Zero reserves the owner object for top-level resource decoders.</summary>
    public virtual long SyntheticLocalIdentifier => 0;

    /// <summary>
    /// Keeps a synthetic child codec ahead of the asset decoder owned by the same module.
    /// Globally higher priorities remain useful for replacing an independent family.
    /// </summary>
    public virtual bool PreferAssetDecoder => false;
}

public static class RuntimeResourceCodecs
{
    /// <summary>
    /// These plain dictionaries are not synchronized, so registration, lookup and unloading must
    /// not run concurrently.
    /// </summary>
    private static readonly Dictionary<Type, List<RuntimeResourceCodec>> Codecs = [];
    /// <summary>
    /// Keyed by child identity; only codecs with a positive identity are listed here.
    /// </summary>
    private static readonly Dictionary<long, List<RuntimeResourceCodec>> SyntheticCodecs = [];

    /// <summary>Inserts or replaces an extension batch while retaining lower-priority fallbacks.</summary>
    public static void Register(RuntimeResourceCodec codec)
    {
        ArgumentNullException.ThrowIfNull(codec);
        if (!typeof(BObject).IsAssignableFrom(codec.ObjectType) || codec.ObjectType.IsAbstract ||
            codec.SyntheticLocalIdentifier < 0)
            throw new ArgumentException(
                "A concrete engine object type and a non-negative child identity are required.",
                nameof(codec));
        if (!Codecs.TryGetValue(codec.ObjectType, out var codecs))
            Codecs.Add(codec.ObjectType, codecs = []);
        var assembly = codec.GetType().Assembly;
        // A module replaces its own earlier codecs for this type, including their synthetic
        // entries, while other modules' codecs stay as fallbacks.
        for (int i = codecs.Count - 1; i >= 0; i--)
            if (codecs[i].GetType().Assembly == assembly)
            {
                RemoveSynthetic(codecs[i]);
                codecs.RemoveAt(i);
            }
        // The newest codec goes last, so Find selects it; registration order is the priority
        // order.
        codecs.Add(codec);
        if (codec.SyntheticLocalIdentifier > 0)
        {
            if (!SyntheticCodecs.TryGetValue(codec.SyntheticLocalIdentifier, out var synthetic))
                SyntheticCodecs.Add(codec.SyntheticLocalIdentifier, synthetic = []);
            synthetic.Add(codec);
        }
    }

    public static RuntimeResourceCodec Find(Type objectType)
        => Codecs.TryGetValue(objectType, out var codecs) && codecs.Count > 0
            ? codecs[^1]
            : null;

    /// <summary>True only when a currently selected object-specific child codec accepts the identity.</summary>
    public static bool CanDecodeSynthetic(in RuntimeResourceMetadata metadata)
    {
        if (!metadata.IsSynthetic ||
            !SyntheticCodecs.TryGetValue(metadata.LocalIdentifier, out var codecs)) return false;
        foreach (var codec in codecs)
            if (ReferenceEquals(Find(codec.ObjectType), codec) && codec.CanDecode(metadata))
                return true;
        return false;
    }

    public static void UnregisterAssembly(System.Reflection.Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        // Snapshot with ToArray so entries can be removed from Codecs inside the loop.
        foreach (var (objectType, codecs) in Codecs.ToArray())
        {
            for (int i = codecs.Count - 1; i >= 0; i--)
                if (codecs[i].GetType().Assembly == assembly)
                {
                    RemoveSynthetic(codecs[i]);
                    codecs.RemoveAt(i);
                }
            // Empty lists are dropped so Find and later registrations start fresh for the type.
            if (codecs.Count == 0) Codecs.Remove(objectType);
        }
    }

    private static void RemoveSynthetic(RuntimeResourceCodec codec)
    {
        // Identity 0 codecs never have a synthetic entry, so this returns without change for them.
        if (!SyntheticCodecs.TryGetValue(codec.SyntheticLocalIdentifier,
            out var codecs)) return;
        codecs.Remove(codec);
        if (codecs.Count == 0)
            SyntheticCodecs.Remove(codec.SyntheticLocalIdentifier);
    }
}
