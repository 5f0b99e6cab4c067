/*
 * Adapts YamlDotNet to the engine's own serialization rules. CoreYamlTypeInspector wraps the
 * inspector it is given so that every property descriptor passes through NeutralDescriptor. The
 * neutral SerializationIgnore and SerializationMember annotations then act as YamlIgnore and
 * YamlMember wherever YamlDotNet's own attributes are absent. Fix64YamlConverter reads a Fix64
 * from a plain scalar or from a mapping holding one rawValue entry, and always writes a scalar.
 * SerializationDataYamlConverter sends any type that has a SerializationDataAdapter through that
 * adapter's data type, in both directions.
 */
using System.Globalization;
using System.IO;
using System.Reflection;
using MelreTra.Serialization;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.TypeInspectors;

namespace MelreTra;

internal sealed class CoreYamlTypeInspector : TypeInspectorSkeleton
{
    private readonly ITypeInspector _inner;

    public CoreYamlTypeInspector(ITypeInspector inner)
    {
        // The neutral layer sits inside the attributes inspector, so the attributes inspector
        // reads each descriptor's translated YamlIgnore and YamlMember attributes when it filters,
        // renames and orders members.
        _inner = new YamlAttributesTypeInspector(new NeutralInspector(inner));
    }

    public override IEnumerable<IPropertyDescriptor> GetProperties(Type type, object? container)
    {
        return _inner.GetProperties(type, container);
    }

    public override string GetEnumName(Type enumType, string name)
    {
        return _inner.GetEnumName(enumType, name);
    }

    public override string GetEnumValue(object enumValue)
    {
        return _inner.GetEnumValue(enumValue);
    }

    public override bool HasParseMethod(Type type)
    {
        return _inner.HasParseMethod(type);
    }

    public override object Parse(string value, Type type)
    {
        return _inner.Parse(value, type);
    }

    private sealed class NeutralInspector : TypeInspectorSkeleton
    {
        private readonly ITypeInspector _source;
        public NeutralInspector(ITypeInspector source) { _source = source; }
        public override IEnumerable<IPropertyDescriptor> GetProperties(Type type, object? container)
        {
            return _source.GetProperties(type, container).Select(descriptor => new NeutralDescriptor(descriptor));
        }
        public override string GetEnumName(Type enumType, string name) => _source.GetEnumName(enumType, name);
        public override string GetEnumValue(object enumValue) => _source.GetEnumValue(enumValue);
        public override bool HasParseMethod(Type type) => _source.HasParseMethod(type);
        public override object Parse(string value, Type type) => _source.Parse(value, type);
    }

    private sealed class NeutralDescriptor : IPropertyDescriptor
    {
        private readonly IPropertyDescriptor _inner;
        public NeutralDescriptor(IPropertyDescriptor inner) { _inner = inner; }
        public string Name => _inner.Name;
        public bool AllowNulls => _inner.AllowNulls;
        public bool CanWrite => _inner.CanWrite;
        public Type Type => _inner.Type;
        public Type TypeOverride { get => _inner.TypeOverride; set => _inner.TypeOverride = value; }
        public int Order { get => _inner.Order; set => _inner.Order = value; }
        public ScalarStyle ScalarStyle { get => _inner.ScalarStyle; set => _inner.ScalarStyle = value; }
        public bool Required => _inner.Required;
        public Type? ConverterType => _inner.ConverterType;
        public IObjectDescriptor Read(object target) => _inner.Read(target);
        public void Write(object target, object value) => _inner.Write(target, value);
        public T? GetCustomAttribute<T>() where T : Attribute
        {
            // A YamlDotNet attribute on the member wins, and the neutral annotations only fill in
            // where it is absent.
            var value = _inner.GetCustomAttribute<T>();
            if (value is not null)
            {
                return value;
            }
            // The cast goes through object because T is generic; it is only reached when T really
            // is YamlIgnoreAttribute.
            if (typeof(T) == typeof(YamlIgnoreAttribute) && _inner.GetCustomAttribute<SerializationIgnoreAttribute>() is not null)
            {
                return (T)(object)new YamlIgnoreAttribute();
            }
            if (typeof(T) == typeof(YamlMemberAttribute)
                && _inner.GetCustomAttribute<SerializationMemberAttribute>() is { } member)
            {
                // SerializationMember is converted field by field, so aliases, order and naming
                // opt-outs match the other formats: an alias is written as given, never re-cased.
                return (T)(object)new YamlMemberAttribute
                {
                    Alias = member.Alias,
                    Order = member.Order,
                    ApplyNamingConventions = member.ApplyNamingConventions && string.IsNullOrEmpty(member.Alias),
                };
            }
            // Any other requested attribute type, or a member with no matching annotation, reports
            // none.
            return null;
        }
    }
}

internal sealed class Fix64YamlConverter : IYamlTypeConverter
{
    internal static readonly Fix64YamlConverter Instance = new();

    public bool Accepts(Type type)
    {
        // Nullable Fix64 is accepted too, so null reads and writes are handled here rather than by
        // the default scalar handling.
        return type == typeof(Fix64) || type == typeof(Fix64?);
    }

    public object? ReadYaml(IParser parser, Type type, ObjectDeserializer rootDeserializer)
    {
        if (parser.TryConsume<Scalar>(out var scalar))
        {
            // Null spellings are only honoured for Fix64?; for a plain Fix64, "null" goes on to
            // TryParse and throws if it does not parse.
            if (type == typeof(Fix64?)
                && scalar.Value is "" or "~" or "null" or "Null" or "NULL")
            {
                return null;
            }
            // Invariant culture keeps a decimal point such as "1.5" readable whatever the
            // machine's locale.
            if (Fix64.TryParse(scalar.Value, CultureInfo.InvariantCulture, out var value))
            {
                return value;
            }
            var invalidStart = scalar.Start;
            var invalidEnd = scalar.End;
            throw new YamlException(invalidStart, invalidEnd, $"'{scalar.Value}' is not a valid Fix64 value.");
        }

        // A value that is not a scalar must be a mapping; Consume throws if the next event is
        // anything else.
        var mappingStart = parser.Consume<MappingStart>();
        long? rawValue = null;
        while (!parser.TryConsume<MappingEnd>(out _))
        {
            var key = parser.Consume<Scalar>();
            var value = parser.Consume<Scalar>();
            // Each pair must have a rawValue or RawValue key and an integer scalar value. For
            // example, {rawValue: 42, rawValue: 7} fails on the second pair, and {value: 1} fails
            // on the first.
            if (key.Value is not ("rawValue" or "RawValue")
                || rawValue is not null
                || !long.TryParse(value.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var rawParsed))
            {
                var invalidStart = key.Start;
                var invalidEnd = value.End;
                throw new YamlException(invalidStart, invalidEnd, "A legacy Fix64 mapping must contain exactly one integer rawValue.");
            }
            rawValue = rawParsed;
        }

        // Reached by an empty mapping, {}.
        if (rawValue is null)
        {
            var invalidStart = mappingStart.Start;
            var invalidEnd = mappingStart.End;
            throw new YamlException(invalidStart, invalidEnd, "A legacy Fix64 mapping requires rawValue.");
        }
        // The integer is taken as the raw fixed-point bits, not as a number to convert.
        return Fix64.FromRaw(rawValue.Value);
    }

    public void WriteYaml(IEmitter emitter, object? value, Type type, ObjectSerializer serializer)
    {
        if (value is Fix64 fix)
        {
            emitter.Emit(new Scalar(fix.ToString()));
        }
        else if (value is null && type == typeof(Fix64?))
        {
            // Written as "null", one of the spellings the read path maps back to null for Fix64?.
            emitter.Emit(new Scalar("null"));
        }
        else
        {
            throw new InvalidDataException($"Expected {nameof(Fix64)}, received {value?.GetType().FullName}.");
        }
    }
}

internal sealed class SerializationDataYamlConverter : IYamlTypeConverter
{
    public bool Accepts(Type type)
    {
        // A type is taken on exactly when an adapter is registered for it.
        return SerializationDataAdapter.Find(type) is not null;
    }

    public object? ReadYaml(IParser parser, Type type, ObjectDeserializer rootDeserializer)
    {
        // Accepts has already checked that an adapter exists for this type, which justifies the
        // null-forgiving operator.
        var adapter = SerializationDataAdapter.Find(type)!;
        // The YAML is read in the adapter's data shape and then rebuilt into the real type; a null
        // document stays null without reaching the adapter.
        var data = rootDeserializer(adapter.DataType);
        return data is null ? null : adapter.RestoreData(data);
    }

    public void WriteYaml(IEmitter emitter, object? value, Type type, ObjectSerializer serializer)
    {
        var adapter = SerializationDataAdapter.Find(type)!;
        // Writing captures the same data shape and serializes it as DataType, so a later read sees
        // the structure it expects.
        serializer(value is null ? null : adapter.CaptureData(value), adapter.DataType);
    }
}
