/*
 * Lets a class name its adapter type through an attribute, and Find builds and caches one adapter
 * per requested type on first lookup. Strings, object, arrays and non-class types get null without
 * a lookup, and a class without the attribute caches a null entry. A created adapter must report
 * the requested type as ObjectType and a different, non-void DataType carrying no attribute of its
 * own, or Find throws InvalidOperationException.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace MelreTra.Serialization;

[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class SerializationDataAdapterAttribute([DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicParameterlessConstructor)] Type adapterType) : Attribute
{ [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicParameterlessConstructor)] public Type AdapterType { get; } = adapterType; }

public abstract class SerializationDataAdapter
{
    /// <summary>
    /// ConditionalWeakTable holds its Type keys weakly, so a cached entry does not keep a
    /// collectible type alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Type, Entry> Adapters = new();
    public abstract Type ObjectType { get; }
    [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors | DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.PublicProperties)]
    public abstract Type DataType { get; }
    public abstract object CaptureData(object value);
    public abstract object RestoreData(object data);
    public static SerializationDataAdapter? Find(Type type)
    {
        ArgumentNullException.ThrowIfNull(type);
        if (!type.IsClass || type == typeof(string) || type == typeof(object) || type.IsArray) return null;
        return Adapters.GetValue(type, requested =>
        {
            var attribute = requested.GetCustomAttribute<SerializationDataAdapterAttribute>();
            if (attribute is null) return new(null);
            if (Activator.CreateInstance(attribute.AdapterType) is not SerializationDataAdapter instance || instance.ObjectType != requested || instance.DataType == requested || instance.DataType == typeof(void) || instance.DataType.GetCustomAttribute<SerializationDataAdapterAttribute>() is not null) throw new InvalidOperationException("Invalid serialization data adapter for '" + requested.FullName + "'.");
            return new(instance);
        }).Adapter;
    }
    private sealed record Entry(SerializationDataAdapter? Adapter);
}
