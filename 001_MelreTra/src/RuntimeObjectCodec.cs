using System.Collections.Concurrent;
using System.Collections.Generic;

namespace MelreTra;

/// <summary>
/// One serializer family for one engine object type and its durable address namespace.
/// </summary>
public abstract class RuntimeObjectCodec
{
    public abstract Type ObjectType { get; }

    public abstract BObject ReadReference(string reference,
        IReadOnlyDictionary<string, string> legacyFields = null);
    public abstract string WriteReference(BObject value);

    /// <summary>
    /// Clears process-local identity caches when a new scene owns all previously cached values.
    /// </summary>
    public virtual void ClearReferences()
    {
    }

    /// <summary>
    /// Clones the supplied engine object. Asset codecs preserve durable identity and clear runtime life.
    /// </summary>
    public virtual BObject Clone(BObject value)
        => throw new NotSupportedException(
            "Instantiate does not support " + value.GetType().FullName + ".");

    /// <summary>
    /// Constructs an isolated clone target. Scene clone targets are allocated before population so
    /// GameObjects and behaviours can safely reference each other.
    /// </summary>
    public virtual BObject CreateCloneInstance()
        => RuntimeTypeCache.GetFactory(ObjectType)?.Invoke() as BObject ??
           throw new NotSupportedException("Cannot construct an isolated " + ObjectType.FullName + ".");
}

/// <summary>
/// Registry that lets engine modules contribute object references without exposing their types
/// to MelreTra.Core.
/// </summary>
public static class RuntimeObjectCodecs
{
    private static readonly ConcurrentDictionary<Type, RuntimeObjectCodec>
        Codecs = new();

    public static void Register(RuntimeObjectCodec codec)
    {
        ArgumentNullException.ThrowIfNull(codec);
        // Abstract types are accepted here, unlike the resource codec registry.
        if (!typeof(BObject).IsAssignableFrom(codec.ObjectType))
            throw new ArgumentException(
                "Object codecs must describe an engine object type.", nameof(codec));
        // One codec per exact type; a later registration silently replaces the earlier one.
        Codecs[codec.ObjectType] = codec;
    }

    public static RuntimeObjectCodec Find(Type type)
        => Codecs.GetValueOrDefault(type);

    internal static void ClearReferences()
    {
        foreach (var codec in Codecs.Values) codec.ClearReferences();
    }

    public static bool IsReferenceType(Type type)
        => typeof(BAsset).IsAssignableFrom(type) || Codecs.ContainsKey(type);

    public static BObject ReadReference(Type type, string reference,
        IReadOnlyDictionary<string, string> legacyFields = null)
    {
        // Blank references read as null without consulting any codec.
        if (string.IsNullOrWhiteSpace(reference)) return null;
        var codec = Find(type);
        if (codec is null)
            return BAssetReferenceLoader.LoadObjectReference(reference, type);

        // Structural codecs are responsible for their own legacy field recognition.
        return codec.ReadReference(reference, legacyFields);
    }

    public static void UnregisterAssembly(System.Reflection.Assembly assembly)
    {
        foreach (var entry in Codecs)
            if (entry.Value.GetType().Assembly == assembly) Codecs.TryRemove(entry);
    }
}
