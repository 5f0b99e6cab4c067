/*
 * Reads compiled data documents: an eight-byte header, a UTF-8 string table, and a length-prefixed
 * body of kind-tagged nodes that are bound directly onto CLR types. Deserialize checks the header,
 * then Reader's constructor consumes and validates the string table and body length. Read walks
 * the body node by node while tracking depth and node count, and Finish confirms the walk used
 * every byte before the registered after-deserialize callback runs. BindingPlan and TypePlan
 * describe how a target type and its writable members are bound, and are held per type in weak
 * tables. Property setters are built as typed delegates where possible, with reflection as the
 * fallback.
 */
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using MelreTra.Serialization;

namespace MelreTra;

/// <summary>
/// Internal compiled text representation. The wire format is deliberately stricter than YAML:
/// UTF-8, a deduplicated string table, maps without duplicate keys, and exact closed types.
/// A loaded document can be deserialized without reparsing text or scanning types.
/// </summary>
public static partial class BinaryDataSerializer
{
    /// <summary>
    /// MaximumDocumentBytes caps the whole input, and also the summed string-table bytes and the
    /// declared body length.
    /// </summary>
    public const int MaximumDocumentBytes = 64 * 1024 * 1024;
    private const int MaximumStringBytes = 1 << 20;
    private const int MaximumStrings = 1 << 18;
    private const int MaximumNodes = 2_000_000;
    private const int MaximumCollectionCount = 1_000_000;
    private const int MaximumDepth = 64;
    /// <summary>
    /// The header is a four-byte tag followed by version byte 1 and three zero bytes; Deserialize
    /// requires all eight bytes to match.
    /// </summary>
    private static readonly byte[] Magic = [(byte)'B', (byte)'D', (byte)'A', (byte)'T', 1, 0, 0, 0];
    /// <summary>
    /// No BOM is emitted, and invalid UTF-8 throws DecoderFallbackException, which Deserialize
    /// rewraps as InvalidDataException.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    /// <summary>
    /// Keys are held weakly, so a cached plan does not keep its type alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Type, TypePlan> Plans = new();
    private static readonly ConditionalWeakTable<Type, BindingPlan> BindingPlans = new();
    private enum Kind : byte { Null, Scalar, Sequence, Mapping }

    /// <summary>
    /// Compares the four-byte tag and requires bytes 5 to 7 to be zero, but does not inspect byte
    /// 4. A true result therefore does not guarantee that Deserialize accepts the header.
    /// </summary>
    public static bool IsBinaryData(ReadOnlySpan<byte> data) =>
        data.Length >= Magic.Length && data[..4].SequenceEqual(Magic.AsSpan(0, 4)) &&
        data[5] == 0 && data[6] == 0 && data[7] == 0;

    /// <summary>
    /// Throws NotSupportedException until a text codec has been registered.
    /// </summary>
    public static byte[] CompileYaml(ReadOnlySpan<byte> yaml, CancellationToken cancellationToken = default)
        => TextDataSerialization.RequireCodec().Compile(yaml, cancellationToken);

    /// <summary>
    /// The non-generic overload throws rather than return a null root, so the null-forgiving cast
    /// only meets real values.
    /// </summary>
    public static T Deserialize<T>(ReadOnlySpan<byte> bytes, bool strict = false) =>
        (T)Deserialize(bytes, typeof(T), strict)!;

    public static object Deserialize(ReadOnlySpan<byte> bytes, Type type, bool strict = false)
    {
        ArgumentNullException.ThrowIfNull(type);
        // The minimum is 16 bytes: the 8-byte header plus the string count and the body length,
        // each 4 bytes. Oversized input is rejected before any parsing.
        if (bytes.Length > MaximumDocumentBytes || bytes.Length < Magic.Length + sizeof(int) * 2 ||
            !bytes[..Magic.Length].SequenceEqual(Magic))
        {
            throw new InvalidDataException("Unsupported or oversized compiled data document.");
        }

        // Library exceptions raised while binding are rewrapped with the target type name.
        // InvalidDataException from the reader, and InvalidOperationException from an unregistered
        // callback, propagate unchanged.
        try
        {
            var reader = new Reader(bytes, strict);
            var value = reader.Read(type, 0) ?? throw new InvalidDataException("The compiled data root cannot be null.");
            // This must follow Read, so that bytes left after the root node fail instead of being
            // ignored.
            reader.Finish();
            // This runs only once the whole document has been read and checked.
            SerializationCallbackBridge.AfterDeserialize(value);
            return value;
        }
        catch (Exception ex) when (ex is DecoderFallbackException or FormatException or OverflowException or
            TargetInvocationException or ArgumentException)
        {
            throw new InvalidDataException("Compiled data cannot be bound to '" + type.FullName + "'.", ex);
        }
    }

    private ref partial struct Reader
    {
        /// <summary>
        /// A ref struct, because it holds the input span. It reads forward with a single cursor.
        /// </summary>
        private readonly ReadOnlySpan<byte> _data;
        private readonly string[] _strings;
        private readonly bool _strict;
        /// <summary>
        /// _position is the next unread byte. _nodes counts nodes across the whole document, not
        /// per level.
        /// </summary>
        private int _position, _nodes;

        internal Reader(ReadOnlySpan<byte> data, bool strict)
        {
            _data = data;
            _position = Magic.Length;
            _nodes = 0;
            _strict = strict;
            // The table stays empty until every entry has been decoded and checked.
            _strings = [];
            var count = Count(MaximumStrings);
            // Each entry needs at least its four-byte length prefix. For example, 10 strings need
            // at least 40 remaining bytes, or the count is rejected here.
            if (count * 4L > _data.Length - _position)
                throw new InvalidDataException("Compiled string count exceeds remaining input.");
            var strings = new string[count];
            // Ordinal uniqueness means equal table indexes imply equal text, which is what lets
            // map keys be checked by index.
            var unique = new HashSet<string>(StringComparer.Ordinal);
            var total = 0;
            for (var i = 0; i < count; i++)
            {
                var length = Count(MaximumStringBytes);
                // This running total bounds the decoded table to 64 MiB even though each entry
                // alone may reach 1 MiB.
                total = checked(total + length);
                if (total > MaximumDocumentBytes)
                    throw new InvalidDataException("Compiled string table exceeds 64 MiB.");
                strings[i] = Utf8.GetString(Take(length));
                if (!unique.Add(strings[i]))
                    throw new InvalidDataException("Compiled string table contains duplicate entries.");
            }

            _strings = strings;
            // The body length prefix must equal exactly the bytes that remain. This rejects both
            // truncated and padded bodies before any node is read.
            if (Count(MaximumDocumentBytes) != _data.Length - _position)
                throw new InvalidDataException("Compiled data body length is invalid or contains trailing bytes.");
        }

        internal object? Read(Type expected, int depth)
        {
            // _nodes is incremented before the comparison, so node 2,000,000 passes and node
            // 2,000,001 throws. The depth limit allows levels 0 through 64.
            if (depth > MaximumDepth || ++_nodes > MaximumNodes)
                throw new InvalidDataException("Compiled data depth or node limit exceeded.");
            // Consumes the one-byte Kind tag and dispatches on it together with the expected
            // target type.
            return ReadValue((Kind)Take(1)[0], expected, depth);
        }

        /// <summary>
        /// Records the key's table index for the current map. Because the table has no duplicate
        /// strings, a repeated index is a repeated key.
        /// </summary>
        private static string Key(scoped ref SeenKeys seen, int index, string[] strings)
        {
            if (!seen.Add(index)) throw new InvalidDataException("Compiled data map contains duplicate keys.");
            return strings[index];
        }

        internal void Finish()
        {
            // Confirms that the node walk consumed exactly the body whose length was checked in
            // the constructor.
            if (_position != _data.Length) throw new InvalidDataException("Compiled data contains trailing bytes.");
        }

        /// <summary>
        /// The index may range from 0 to Length-1. With an empty table the maximum is -1, so any
        /// string reference fails.
        /// </summary>
        private string Text() => _strings[Count(_strings.Length - 1)];

        private int Count(int maximum)
        {
            // Values are signed 32-bit little-endian, and negative values are rejected.
            var value = BinaryPrimitives.ReadInt32LittleEndian(Take(sizeof(int)));
            if (value < 0 || value > maximum)
                throw new InvalidDataException("Compiled data length, count or string reference is invalid.");
            return value;
        }

        private ReadOnlySpan<byte> Take(int count)
        {
            // Comparing against the remaining length avoids overflowing _position + count.
            if (count < 0 || count > _data.Length - _position)
                throw new InvalidDataException("Compiled data is truncated.");
            var value = _data.Slice(_position, count);
            _position += count;
            return value;
        }
    }

    /// <summary>
    /// Tracks the key indexes of one map. Up to 16 keys go in a caller-supplied span searched
    /// linearly, and larger maps use a HashSet. When count is 16 or fewer, the span must hold at
    /// least count entries, or the store throws.
    /// </summary>
    private ref struct SeenKeys
    {
        private readonly Span<int> _small;
        private readonly HashSet<int>? _large;
        private int _count;

        public SeenKeys(Span<int> small, int count)
        {
            _small = small;
            // For example, count 16 uses the span, while count 17 allocates the set.
            _large = count > 16 ? [] : null;
        }

        internal bool Add(int key)
        {
            if (_large is not null) return _large.Add(key);
            if (_small[.._count].Contains(key)) return false;
            _small[_count++] = key;
            return true;
        }
    }

    /// <summary>
    /// Describes how one target type is read: its nullability, its adapter, its sequence element or
    /// dictionary key and value types, and whether it binds member by member.
    /// </summary>
    private sealed class BindingPlan
    {
        internal readonly Type Type;
        internal readonly SerializationDataAdapter? Adapter;
        internal readonly Type? SequenceElement;
        internal readonly Type? DictionaryKey;
        internal readonly Type? DictionaryValue;
        internal readonly bool AllowNull;
        internal readonly bool IsArray;
        internal readonly bool PlainMapping;

        internal BindingPlan(Type type)
        {
            var underlying = Nullable.GetUnderlyingType(type);
            // For example, int? gives AllowNull true with Type int, while int gives false.
            // Reference types always allow null here.
            AllowNull = !type.IsValueType || underlying is not null;
            Type = underlying ?? type;
            Adapter = SerializationDataAdapter.Find(Type);
            IsArray = Type.IsArray;
            // Only single-dimensional arrays get an element type; an int[,] has IsArray true but
            // SequenceElement null.
            if (IsArray && Type.GetArrayRank() == 1)
            {
                SequenceElement = Type.GetElementType();
            }
            else if (Type == typeof(object))
            {
                // An object target may receive either a sequence of objects or a map with object
                // values.
                SequenceElement = DictionaryValue = typeof(object);
            }
            else if (Type.IsGenericType)
            {
                var definition = Type.GetGenericTypeDefinition();
                if (definition == typeof(List<>))
                {
                    SequenceElement = Type.GetGenericArguments()[0];
                }
                else if (definition == typeof(Dictionary<,>))
                {
                    var arguments = Type.GetGenericArguments();
                    // Only string or Guid keys are accepted. Dictionary<int, string> leaves both
                    // DictionaryKey and DictionaryValue null.
                    if (arguments[0] == typeof(string) || arguments[0] == typeof(Guid))
                    {
                        DictionaryKey = arguments[0];
                        DictionaryValue = arguments[1];
                    }
                }
            }

            // True for concrete types bound member by member. string is excluded because it
            // implements IEnumerable, and so are collections, engine objects, abstract types and
            // delegates.
            PlainMapping = !(Type.IsPrimitive || Type.IsEnum ||
                Type == typeof(decimal) || Type == typeof(Guid) ||
                Type == typeof(DateTime) || Type == typeof(DateTimeOffset) ||
                Type == typeof(TimeSpan) || typeof(IEnumerable).IsAssignableFrom(Type) ||
                SerializationCallbackBridge.IsEngineObject(Type) || Type.IsAbstract ||
                Type.IsInterface || Type.IsPointer ||
                typeof(Delegate).IsAssignableFrom(Type));
        }
    }

    /// <summary>
    /// One writable member: its declared type, a setter, and nullability resolved on first use.
    /// </summary>
    private sealed class MemberPlan(Type type, Action<object, object?> set, MemberInfo member, TypePlan owner)
    {
        /// <summary>
        /// 0 means not yet resolved, 1 means non-nullable, and 2 means nullable.
        /// </summary>
        private int _allowNull;
        internal Type Type { get; } = type;
        internal bool AllowNull
        {
            get
            {
                var cached = Volatile.Read(ref _allowNull);
                // After the first resolution this reads the cache without locking. Otherwise the
                // owner resolves the value under its lock and stores it.
                return cached != 0 ? cached == 2 : owner.GetAllowNull(member, ref _allowNull);
            }
        }
        internal void Set(object target, object? value) => set(target, value);
    }

    /// <summary>
    /// Maps serialized names to writable member plans. The names of members that are public but
    /// cannot be written are recorded separately in UnsupportedMembers.
    /// </summary>
    private sealed class TypePlan
    {
        internal readonly Dictionary<string, MemberPlan> Members = new(StringComparer.Ordinal);
        internal readonly HashSet<string> UnsupportedMembers = new(StringComparer.Ordinal);
        private NullabilityInfoContext? _nullability;
        private readonly object _nullabilityGate = new();
        internal TypePlan(Type type)
        {
            foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // Indexers and ignored members are skipped. Names come from SerializationMetadata,
                // so a registered provider can rename members.
                if (property.GetIndexParameters().Length != 0 || SerializationMetadata.GetMember(property).Ignored) continue;
                // An init accessor is also a public SetMethod, so init-only properties land in
                // Members.
                if (property.SetMethod is { IsPublic: true })
                    Add(property, new MemberPlan(property.PropertyType, CreatePropertySetter(property), property, this));
                else
                    UnsupportedMembers.Add(Name(property));
            }

            foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                if (SerializationMetadata.GetMember(field).Ignored) continue;
                // readonly and const fields are recorded as unsupported.
                if (!field.IsInitOnly && !field.IsLiteral)
                    Add(field, new MemberPlan(field.FieldType, field.SetValue, field, this));
                else
                    UnsupportedMembers.Add(Name(field));
            }
        }

        internal bool GetAllowNull(MemberInfo member, ref int cached)
        {
            // The shared NullabilityInfoContext is used only under this lock, and the cache is
            // rechecked inside it, so concurrent callers resolve each member once.
            lock (_nullabilityGate)
            {
                var runtimeCached = Volatile.Read(ref cached);
                if (runtimeCached != 0) return runtimeCached == 2;
                _nullability ??= new NullabilityInfoContext();
                var state = member switch
                {
                    PropertyInfo property => _nullability.Create(property).WriteState,
                    FieldInfo field => _nullability.Create(field).WriteState,
                    _ => throw new InvalidOperationException("Unsupported compiled data member."),
                };
                // Both Nullable and Unknown, which covers nullable-oblivious code, allow null;
                // only NotNull forbids it.
                var allowNull = state is not NullabilityState.NotNull;
                Volatile.Write(ref cached, allowNull ? 2 : 1);
                return allowNull;
            }
        }

        private void Add(MemberInfo member, MemberPlan plan)
        {
            var name = Name(member);
            // Building the plan throws when two members share a serialized name. For example,
            // property Speed and field speed both map to "speed".
            if (!Members.TryAdd(name, plan))
                throw new InvalidDataException($"Ambiguous compiled data member '{member.DeclaringType?.Name}.{name}'.");
        }

        private static string Name(MemberInfo member) => SerializationMetadata.GetMember(member).Name;
    }

    /// <summary>
    /// The nested class resolves the generic factory method once. If it were null, every property
    /// would use the reflection setter.
    /// </summary>
    private static class PropertySetterFactory
    {
        internal static readonly MethodInfo? Method = typeof(BinaryDataSerializer).GetMethod(
            nameof(CreateTypedPropertySetter), BindingFlags.Static | BindingFlags.NonPublic);
    }

    private static Action<object, object?> CreatePropertySetter(PropertyInfo property)
    {
        var declaringType = property.DeclaringType;
        // The typed delegate is used only for runtime PropertyInfo instances on closed reference
        // types, because an open-instance Action<TTarget, TValue> needs a class target.
        if (property.GetType().Assembly == typeof(PropertyInfo).Assembly &&
            declaringType is not null && !declaringType.IsValueType && !declaringType.ContainsGenericParameters &&
            PropertySetterFactory.Method is { } factory)
        {
            try
            {
                // The listed exceptions fall through to the reflection path instead of failing
                // plan construction.
                return (Action<object, object?>)factory.MakeGenericMethod(declaringType, property.PropertyType)
                    .Invoke(null, [property.SetMethod])!;
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or TargetInvocationException or MemberAccessException)
            {
            }
        }

        // PropertyInfo.SetValue wraps exceptions thrown by the setter in
        // TargetInvocationException.
        return property.SetValue;
    }

    private static Action<object, object?> CreateTypedPropertySetter<TTarget, TValue>(MethodInfo method) where TTarget : class
    {
        var setter = method.CreateDelegate<Action<TTarget, TValue>>();
        return (target, value) =>
        {
            try
            {
                // Wrapping every failure, including cast failures, in TargetInvocationException
                // matches the reflection path, so Deserialize rewraps both the same way.
                setter((TTarget)target, (TValue)value!);
            }
            catch (Exception ex)
            {
                throw new TargetInvocationException(ex);
            }
        };
    }
}
