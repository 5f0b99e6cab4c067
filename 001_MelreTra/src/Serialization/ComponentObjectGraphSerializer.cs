/*
 * Converts an engine object's persistent members into a ComponentGraphData tree of
 * SerializedValueData nodes and back. Capture takes the member list from SerializationMetadata,
 * wraps each member as a PersistentMember, and lets Write walk each value recursively, tagging
 * every node with a Kind and the runtime type name. Restore matches the stored names against the
 * target's current members, and Read rebuilds each value by its Kind. Engine object references
 * written as "scene:" ids are resolved through a lookup that the caller passes in. Nested plain
 * objects use WritableMembers of their own runtime type, and both directions stop past
 * MaximumDepth.
 */
using System.Collections;
using System.Globalization;
using System.Reflection;

namespace MelreTra.Serialization;

/// <summary>One persistent member of an engine object, by its serialized name.</summary>
internal sealed record PersistentMember(string Name, MemberInfo Member, Type Type)
{
    /// <summary>
    /// Member must be a FieldInfo or a PropertyInfo; Describe only builds records from members of
    /// those two kinds.
    /// </summary>
    internal object? Get(object target) => Member is FieldInfo field ? field.GetValue(target) : ((PropertyInfo)Member).GetValue(target);

    internal void Set(object target, object? value)
    {
        if (Member is FieldInfo field) field.SetValue(target, value);
        else ((PropertyInfo)Member).SetValue(target, value);
    }
}

/// <summary>
/// Captures the persistent members of an engine object (its public writable fields and
/// properties, below the engine base classes) into a <see cref="ComponentGraphData"/>, and
/// restores them. Values are scalars in invariant text, sequences, dictionaries, nested objects,
/// and engine object references: "scene:id" for objects of the scene, an asset reference
/// otherwise.
/// </summary>
internal static class ComponentObjectGraphSerializer
{
    /// <summary>
    /// The depth of a top-level member value is 0 and each nested level adds 1, so up to 65 levels
    /// are accepted and a value at depth 65 throws.
    /// </summary>
    private const int MaximumDepth = 64;

    /// <summary>The members the engine persists for a type, as SerializationMetadata hands them out.</summary>
    internal static IEnumerable<MemberInfo> DeclaredMembers(Type type)
    {
        // Walks up from the type and stops before BObject, BAsset or Component; inserting at the
        // front puts the most basic type first, so for C : B : Component the chain is [B, C] and
        // B's members come first.
        var chain = new List<Type>();
        for (var current = type; current is not null && current != typeof(BObject) && current != typeof(BAsset) && current != typeof(Component); current = current.BaseType)
            chain.Insert(0, current);
        // DeclaredOnly makes each member appear once, under the type that declares it.
        return chain.SelectMany(static declaring => WritableMembers(declaring, BindingFlags.DeclaredOnly));
    }

    /// <summary>
    /// The member list comes from SerializationMetadata for the runtime type, so a subclass
    /// contributes its own members as well.
    /// </summary>
    internal static IEnumerable<PersistentMember> PersistentMembers(BObject source)
        => SerializationMetadata.GetObjectMembers(source.GetType()).Select(Describe);

    internal static ComponentGraphData Capture(BObject source, IEnumerable<PersistentMember>? members = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        var graph = new ComponentGraphData();
        // A caller may pass a subset of members; null means every persistent member of the source.
        foreach (var member in members ?? PersistentMembers(source))
            graph.Members.Add(new SerializedMemberData { Name = member.Name, Value = Write(member.Get(source), member.Type, 0) });
        return graph;
    }

    /// <summary>Restores the members the graph names; names the target no longer has are skipped.</summary>
    internal static void Restore(BObject target, ComponentGraphData graph, Func<Guid, BObject?>? sceneObjectResolver = null)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(graph);
        // ToDictionary throws when two members share a serialized name; target members that the
        // graph does not name keep their current values.
        var members = PersistentMembers(target).ToDictionary(static member => member.Name, StringComparer.Ordinal);
        foreach (var item in graph.Members)
            if (members.TryGetValue(item.Name, out var member))
                member.Set(target, Read(item.Value, member.Type, sceneObjectResolver, 0));
    }

    internal static ComponentGraphData Clone(ComponentGraphData graph) => ComponentGraphClone.Clone(graph);

    /// <summary>
    /// The serialized name comes from SerializationMetadata and can differ from the member's own
    /// name.
    /// </summary>
    private static PersistentMember Describe(MemberInfo member)
        => new(SerializationMetadata.GetMember(member).Name, member, member is FieldInfo field ? field.FieldType : ((PropertyInfo)member).PropertyType);

    /// <summary>
    /// extra is DeclaredOnly for engine types and Default for nested objects, so nested objects
    /// also get inherited public members; readonly fields, indexers and properties without a public
    /// getter and setter are left out.
    /// </summary>
    private static IEnumerable<MemberInfo> WritableMembers(Type type, BindingFlags extra)
    {
        var flags = BindingFlags.Public | BindingFlags.Instance | extra;
        foreach (var field in type.GetFields(flags))
            if (!field.IsInitOnly && !SerializationMetadata.GetMember(field).Ignored) yield return field;
        foreach (var property in type.GetProperties(flags))
            if (property.GetIndexParameters().Length == 0 && property.GetMethod is { IsPublic: true } && property.SetMethod is { IsPublic: true }
                && !SerializationMetadata.GetMember(property).Ignored)
                yield return property;
    }

    /// <summary>
    /// Full name plus simple assembly name, with no version, culture or key, which is the form
    /// ResolveSerializedType splits on the first comma.
    /// </summary>
    private static string TypeName(Type type) => $"{type.FullName}, {type.Assembly.GetName().Name}";

    /// <summary>
    /// Cases are tried in order, so an engine object is always a reference, a dictionary is caught
    /// before the IList case, and only then are scalars and plain objects tried; the runtime type
    /// is recorded so Read can rebuild a subclass.
    /// </summary>
    private static SerializedValueData Write(object? value, Type declared, int depth)
    {
        if (depth > MaximumDepth) throw new InvalidDataException("The object graph is nested too deeply.");
        if (value is null) return new() { Kind = "Null" };
        var type = value.GetType();
        var result = new SerializedValueData { Type = TypeName(type) };
        switch (value)
        {
            case BObject engineObject:
                result.Kind = nameof(BObject);
                // GameObjects and Components become "scene:" plus their id; other engine objects
                // use a codec registered for their type, then an asset's guid as "guid:…", or its
                // asset path when the guid is empty; any other engine object gets an empty value.
                result.Value = engineObject is GameObject or Component
                    ? "scene:" + engineObject.Id
                    : RuntimeObjectCodecs.Find(type)?.WriteReference(engineObject)
                      ?? (engineObject is BAsset asset ? string.IsNullOrEmpty(asset.guid) ? asset.assetPath : "guid:" + asset.guid : string.Empty);
                return result;
            case Vector2 vector:
                result.Kind = "Scalar";
                // Read turns this text back into parts through FixedScalarText.Parse.
                result.Value = $"{vector.x}, {vector.y}";
                return result;
            case Color color:
                result.Kind = "Scalar";
                result.Value = $"{color.r}, {color.g}, {color.b}, {color.a}";
                return result;
            case IDictionary dictionary:
                result.Kind = "Dictionary";
                // Key and value types come from the dictionary's generic arguments, or are object
                // for a non-generic dictionary.
                var (keyType, valueType) = DictionaryTypes(type);
                foreach (DictionaryEntry entry in dictionary)
                    result.Entries.Add(new() { Key = Write(entry.Key, keyType, depth + 1), Value = Write(entry.Value, valueType, depth + 1) });
                return result;
            case IList list:
                result.Kind = "Sequence";
                foreach (var item in list) result.Items.Add(Write(item, ElementType(type), depth + 1));
                return result;
        }
        if (IsScalar(type))
        {
            result.Kind = "Scalar";
            // Formattable values are written with the invariant culture, and enums as their names,
            // which Enum.Parse accepts.
            result.Value = value is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) : value.ToString()!;
            // Date values are rewritten in the round-trip "O" format, so DateTime kind and offset
            // survive Scalar's RoundtripKind parsing.
            if (value is DateTime time) result.Value = time.ToString("O", CultureInfo.InvariantCulture);
            if (value is DateTimeOffset offset) result.Value = offset.ToString("O", CultureInfo.InvariantCulture);
            return result;
        }
        // Anything not matched above is written member by member, recursing with depth + 1.
        result.Kind = "Object";
        foreach (var member in WritableMembers(type, BindingFlags.Default).Select(Describe))
            result.Members.Add(new() { Name = member.Name, Value = Write(member.Get(value), member.Type, depth + 1) });
        return result;
    }

    private static object? Read(SerializedValueData data, Type declared, Func<Guid, BObject?>? sceneObjects, int depth)
    {
        if (depth > MaximumDepth) throw new InvalidDataException("The object graph is nested too deeply.");
        // A stored type is used only when it resolves and fits the declared type: a Shape member
        // stored as Circle comes back as Circle, while an unresolvable name falls back to the
        // declared type, with Nullable unwrapped.
        var type = !string.IsNullOrEmpty(data.Type) && RuntimeTypeCache.ResolveSerializedType(data.Type) is { } stored && declared.IsAssignableFrom(stored)
            ? stored
            : Nullable.GetUnderlyingType(declared) ?? declared;
        switch (data.Kind)
        {
            case "Null":
                return null;
            case nameof(BObject):
                // "scene:" is 6 characters long, so the id starts at index 6; without a resolver a
                // scene reference reads as null, and other values go to the registered reference
                // codecs.
                return data.Value.StartsWith("scene:", StringComparison.Ordinal) && Guid.TryParse(data.Value.AsSpan(6), out var id)
                    ? sceneObjects?.Invoke(id)
                    : RuntimeObjectCodecs.ReadReference(type, data.Value);
            case "Scalar":
                return Scalar(data.Value, type);
            case "Sequence":
                var element = ElementType(type);
                var items = data.Items.Select(item => Read(item, element, sceneObjects, depth + 1)).ToArray();
                // Arrays are built with the exact element type; other sequences need a
                // parameterless constructor and are filled through IList.Add.
                if (type.IsArray)
                {
                    var array = Array.CreateInstance(element, items.Length);
                    for (int index = 0; index < items.Length; index++) array.SetValue(items[index], index);
                    return array;
                }
                var list = (IList)Create(type);
                foreach (var item in items) list.Add(item);
                return list;
            case "Dictionary":
                var (keyType, valueType) = DictionaryTypes(type);
                var dictionary = (IDictionary)Create(type);
                foreach (var entry in data.Entries)
                    dictionary[Read(entry.Key, keyType, sceneObjects, depth + 1)!] = Read(entry.Value, valueType, sceneObjects, depth + 1);
                return dictionary;
            case "Object":
                // A struct target comes back boxed, and Set changes that box, so the returned
                // value has the restored members.
                var target = Create(type);
                var members = WritableMembers(type, BindingFlags.Default).Select(Describe).ToDictionary(static member => member.Name, StringComparer.Ordinal);
                foreach (var member in data.Members)
                    if (members.TryGetValue(member.Name, out var known))
                        known.Set(target, Read(member.Value, known.Type, sceneObjects, depth + 1));
                return target;
            default:
                throw new InvalidDataException($"Unknown serialized value kind '{data.Kind}'.");
        }
    }

    private static bool IsScalar(Type type)
        => type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(Guid) || type == typeof(Fix64)
           || type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(TimeSpan);

    private static object Scalar(string text, Type type)
    {
        var invariant = CultureInfo.InvariantCulture;
        // Declared object only reaches this when the stored type did not resolve, so such a scalar
        // comes back as its raw text.
        if (type == typeof(string) || type == typeof(object)) return text;
        if (type == typeof(Fix64)) return Fix64.Parse(text);
        if (type == typeof(Vector2) || type == typeof(Color))
        {
            // Two parts for Vector2 and four for Color, in the order Write emitted them.
            Span<Fix64> parts = stackalloc Fix64[type == typeof(Vector2) ? 2 : 4];
            FixedScalarText.Parse(text, parts);
            return type == typeof(Vector2) ? new Vector2(parts[0], parts[1]) : new Color(parts[0], parts[1], parts[2], parts[3]);
        }
        if (type.IsEnum) return Enum.Parse(type, text);
        if (type == typeof(Guid)) return Guid.Parse(text);
        if (type == typeof(DateTime)) return DateTime.Parse(text, invariant, DateTimeStyles.RoundtripKind);
        if (type == typeof(DateTimeOffset)) return DateTimeOffset.Parse(text, invariant, DateTimeStyles.RoundtripKind);
        if (type == typeof(TimeSpan)) return TimeSpan.Parse(text, invariant);
        // Other primitives and decimal go through Convert with the invariant culture, which
        // matches how Write formatted them.
        return Convert.ChangeType(text, type, invariant);
    }

    /// <summary>
    /// Needs a parameterless constructor, public or not, or a value type.
    /// </summary>
    private static object Create(Type type)
        => RuntimeTypeCache.TryCreateInstance(type, out var instance) ? instance! : throw new InvalidDataException($"Cannot create '{type.FullName}'.");

    /// <summary>
    /// For a generic non-array type the first generic argument is taken; a non-generic list falls
    /// back to object.
    /// </summary>
    private static Type ElementType(Type type)
        => type.IsArray ? type.GetElementType()! : type.IsGenericType ? type.GetGenericArguments()[0] : typeof(object);

    /// <summary>
    /// Exactly two generic arguments are read as key and value; any other shape gives object for
    /// both.
    /// </summary>
    private static (Type Key, Type Value) DictionaryTypes(Type type)
        => type.IsGenericType && type.GetGenericArguments() is [var key, var value] ? (key, value) : (typeof(object), typeof(object));
}
