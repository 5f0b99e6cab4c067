/*
 * Exposes one shared System.Text.Json configuration, with conversions to and from strings and
 * JsonNode. CreateOptions builds a read-only options instance whose resolver applies the ignore
 * and member attributes on top of camelCase naming, reads names case-insensitively, includes
 * public fields, and adds converters for Fix64 and adapter-backed types. Every method here passes
 * through that single instance.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using MelreTra.Serialization;

namespace MelreTra;

/// <summary>
/// Shared JSON policy and object model bridge.
/// </summary>
public static class JsonSerialization
{
    /// <summary>
    /// Built once during static initialization and then frozen, so shared callers cannot alter it.
    /// </summary>
    internal static readonly JsonSerializerOptions Options = CreateOptions();

    public static string Serialize<T>(T value) => Serialize(value, typeof(T));

    public static string Serialize(object? value, Type type)
    {
        ArgumentNullException.ThrowIfNull(type);
        return JsonSerializer.Serialize(value, type, Options);
    }

    public static T Deserialize<T>(string json) => (T)Deserialize(json, typeof(T))!;

    public static object? Deserialize(string json, Type type)
    {
        // Null, empty or whitespace input throws ArgumentException before parsing.
        ArgumentException.ThrowIfNullOrWhiteSpace(json);
        ArgumentNullException.ThrowIfNull(type);
        return JsonSerializer.Deserialize(json, type, Options);
    }

    internal static JsonNode? ToNode(object? value, Type type) => JsonSerializer.SerializeToNode(value, type, Options);

    /// <summary>
    /// Round-trips through JSON text. A null node becomes the literal "null", which yields null for
    /// reference types and a JsonException for non-nullable value types.
    /// </summary>
    internal static object? FromNode(JsonNode? node, Type type) =>
        JsonSerializer.Deserialize((node?.ToJsonString() ?? "null"), type, Options);

    private static JsonSerializerOptions CreateOptions()
    {
        var resolver = new DefaultJsonTypeInfoResolver();
        // Runs for each type's metadata; only object contracts carry properties to adjust.
        resolver.Modifiers.Add(info =>
        {
            if (info.Kind != JsonTypeInfoKind.Object) return;
            // Iterating backwards keeps RemoveAt from shifting entries that have not been visited
            // yet.
            for (var i = info.Properties.Count - 1; i >= 0; i--)
            {
                var property = info.Properties[i];
                if (property.AttributeProvider is not MemberInfo member) continue;
                if (member.IsDefined(typeof(SerializationIgnoreAttribute), inherit: true))
                    info.Properties.RemoveAt(i);
                else if (member.GetCustomAttribute<SerializationMemberAttribute>(true) is { } annotation)
                {
                    // A non-blank Alias wins. ApplyNamingConventions set to false keeps the CLR
                    // name, for example MaxHP instead of maxHP. Otherwise the camelCase policy
                    // name stays.
                    if (!string.IsNullOrWhiteSpace(annotation.Alias))
                        property.Name = annotation.Alias;
                    else if (!annotation.ApplyNamingConventions)
                        property.Name = member.Name;
                    property.Order = annotation.Order;
                }
            }
        });
        // Null values are omitted on write, and public fields are serialized along with
        // properties.
        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            IncludeFields = true,
            TypeInfoResolver = resolver,
            Converters = { new Fix64JsonConverter(), new DataAdapterJsonConverterFactory() }
        };
        options.MakeReadOnly();
        return options;
    }

    private sealed class Fix64JsonConverter : JsonConverter<Fix64>
    {
        /// <summary>
        /// Accepts a string or a number; a number is formatted as an invariant decimal first, so
        /// "1.5" and 1.5 parse alike. Any other token, or text that fails to parse, throws
        /// JsonException.
        /// </summary>
        public override Fix64 Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var text = reader.TokenType switch
            {
                JsonTokenType.String => reader.GetString(),
                JsonTokenType.Number => reader.GetDecimal().ToString(System.Globalization.CultureInfo.InvariantCulture),
                _ => null,
            };
            return text is not null && Fix64.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, out var value)
                ? value
                : throw new JsonException("Invalid Fix64 value.");
        }

        /// <summary>
        /// Always written as a JSON string, not a number.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, Fix64 value, JsonSerializerOptions options) => writer.WriteStringValue(value.ToString());
    }

    private sealed class DataAdapterJsonConverterFactory : JsonConverterFactory
    {
        public override bool CanConvert(Type typeToConvert) => SerializationDataAdapter.Find(typeToConvert) is not null;

        /// <summary>
        /// The converter requires T to be a class, so MakeGenericType throws ArgumentException for
        /// a value type that has an adapter.
        /// </summary>
        public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options) =>
            (JsonConverter)Activator.CreateInstance(typeof(DataAdapterJsonConverter<>).MakeGenericType(typeToConvert))!;

        private sealed class DataAdapterJsonConverter<T> : JsonConverter<T> where T : class
        {
            private readonly SerializationDataAdapter _adapter = SerializationDataAdapter.Find(typeof(T))!;

            /// <summary>
            /// Reads the adapter's data type with the same options. JSON null yields null, and
            /// anything else is passed to RestoreData.
            /// </summary>
            public override T? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                var data = JsonSerializer.Deserialize(ref reader, _adapter.DataType, options);
                return data is null ? null : (T)_adapter.RestoreData(data);
            }

            /// <summary>
            /// Writes the captured data shape, not the object itself, so Read can restore it.
            /// </summary>
            public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options) =>
                JsonSerializer.Serialize(writer, _adapter.CaptureData(value), _adapter.DataType, options);
        }
    }
}
