/*
 * Serializes and deserializes objects as camel-case YAML through YamlDotNet, and lets callers add
 * or remove extra type converters at runtime. Every serializer and deserializer belongs to an
 * immutable CodecGeneration held in a static field. Readers take that generation with
 * Volatile.Read without locking, while registration and unregistration build a replacement under
 * ConverterGate and publish it with Volatile.Write. Each published change increments Version,
 * which the TryGet…Version methods report so callers can detect a changed converter set. Binary
 * compilation is delegated to YamlBinaryCompiler.
 */
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace MelreTra;

internal sealed class YamlTextCodec : ITextDataCodec
{
    /// <summary>
    /// Serializes writers of Codecs so that concurrent registrations cannot lose each other's
    /// updates.
    /// </summary>
    private static readonly object ConverterGate = new();
    /// <summary>
    /// Starts with no extra converters at version 0; its codecs are built lazily on first use.
    /// </summary>
    private static CodecGeneration Codecs = new([], 0);

    internal static bool TryGetDefaultConverterVersion(out int version)
    {
        var generation = Volatile.Read(ref Codecs);
        version = generation.Version;
        // True only when no extra converter is registered; the version is reported either way.
        return generation.Converters.Length == 0;
    }

    internal static bool TryGetExclusiveConverterVersion(IYamlTypeConverter expected, out int version)
    {
        ArgumentNullException.ThrowIfNull(expected);
        var generation = Volatile.Read(ref Codecs);
        version = generation.Version;
        // True only when the expected instance, compared by reference, is the sole registered
        // converter.
        return generation.Converters.Length == 1 && ReferenceEquals(generation.Converters[0], expected);
    }

    /// <summary>
    /// A reader that grabbed one generation keeps consistent converters and codecs even if a newer
    /// generation is published meanwhile.
    /// </summary>
    private sealed class CodecGeneration
    {
        internal readonly IYamlTypeConverter[] Converters;
        internal readonly int Version;
        internal readonly Lazy<ISerializer> Serializer;
        internal readonly Lazy<IDeserializer> Deserializer;
        internal readonly Lazy<IDeserializer> StrictDeserializer;

        internal CodecGeneration(IYamlTypeConverter[] converters, int version)
        {
            Converters = converters;
            Version = version;
            // ExecutionAndPublication ensures each codec is built once, even under concurrent
            // first access.
            Serializer = new(() => CreateSerializer(converters), LazyThreadSafetyMode.ExecutionAndPublication);
            Deserializer = new(() => CreateDeserializer(strict: false, converters), LazyThreadSafetyMode.ExecutionAndPublication);
            StrictDeserializer = new(() => CreateDeserializer(strict: true, converters), LazyThreadSafetyMode.ExecutionAndPublication);
        }
    }

    private static ISerializer CreateSerializer(IYamlTypeConverter[] converters) =>
        Configure(new SerializerBuilder()
            .WithNamingConvention(CamelCaseNamingConvention.Instance)
            .DisableAliases()
            .WithQuotingNecessaryStrings(false)
            .WithMaximumRecursion(64)
            .ConfigureDefaultValuesHandling(DefaultValuesHandling.OmitNull), converters).Build();

    /// <summary>
    /// Strict mode enforces nullability and keeps YamlDotNet's default of failing on unknown
    /// properties, while non-strict ignores unmatched properties. Both modes reject duplicate keys
    /// and cap recursion at 64.
    /// </summary>
    private static IDeserializer CreateDeserializer(bool strict, IYamlTypeConverter[] converters)
    {
        var builder = new DeserializerBuilder()
            .WithNamingConvention(CamelCaseNamingConvention.Instance)
            .WithDuplicateKeyChecking()
            .WithMaximumRecursion(64);
        return Configure(strict ? builder.WithEnforceNullability() : builder.IgnoreUnmatchedProperties(), converters).Build();
    }

    /// <summary>
    /// Serializer and deserializer builders are distinct types, hence two identical overloads; the
    /// built-in converters are added first, then the registered ones in list order.
    /// </summary>
    private static SerializerBuilder Configure(SerializerBuilder builder, IYamlTypeConverter[] converters)
    {
        builder.WithTypeInspector(inner => new CoreYamlTypeInspector(inner), where => where.InsteadOf<YamlAttributesTypeInspector>());
        builder.WithTypeConverter(Fix64YamlConverter.Instance);
        builder.WithTypeConverter(new SerializationDataYamlConverter());
        foreach (IYamlTypeConverter converter in converters) builder.WithTypeConverter(converter);
        return builder;
    }

    private static DeserializerBuilder Configure(DeserializerBuilder builder, IYamlTypeConverter[] converters)
    {
        builder.WithTypeInspector(inner => new CoreYamlTypeInspector(inner), where => where.InsteadOf<YamlAttributesTypeInspector>());
        builder.WithTypeConverter(Fix64YamlConverter.Instance);
        builder.WithTypeConverter(new SerializationDataYamlConverter());
        foreach (IYamlTypeConverter converter in converters) builder.WithTypeConverter(converter);
        return builder;
    }

    private static void RegisterTypedConverter(IYamlTypeConverter converter)
    {
        ArgumentNullException.ThrowIfNull(converter);
        lock (ConverterGate)
        {
            var current = Codecs;
            // Drops any converter of the same runtime type before appending, so re-registering a
            // type replaces it: with [A, B], registering a new B gives [A, B'] at version + 1.
            PublishConverters([.. current.Converters.Where(c => c.GetType() != converter.GetType()), converter], current.Version + 1);
        }
    }

    public void UnregisterConverters(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        lock (ConverterGate)
        {
            var current = Codecs;
            var remaining = current.Converters.Where(c => c.GetType().Assembly != assembly).ToArray();
            // Publishes only when something was actually removed, so the version changes only on a
            // real change.
            if (remaining.Length != current.Converters.Length) PublishConverters(remaining, current.Version + 1);
            else Volatile.Write(ref Codecs, new(current.Converters, current.Version));
        }
    }

    private static void PublishConverters(IYamlTypeConverter[] converters, int version)
    {
        var generation = new CodecGeneration(converters, version);
        // Forces all three codecs to build before publishing, so readers never pay the build cost,
        // and a builder failure throws here without replacing the current generation.
        _ = generation.Serializer.Value;
        _ = generation.Deserializer.Value;
        _ = generation.StrictDeserializer.Value;
        Volatile.Write(ref Codecs, generation);
    }

    public string Serialize(object value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Line endings are normalized to \n so the output is identical across platforms.
        return Volatile.Read(ref Codecs).Serializer.Value.Serialize(value).ReplaceLineEndings("\n");
    }

    public object Deserialize(string yaml, Type type, bool strict = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(yaml);
        ArgumentNullException.ThrowIfNull(type);
        try
        {
            var generation = Volatile.Read(ref Codecs);
            // A null result, such as a document holding only a null value, becomes
            // InvalidDataException rather than a null return.
            return (strict ? generation.StrictDeserializer : generation.Deserializer).Value.Deserialize(new StringReader(yaml), type)
                ?? throw new InvalidDataException($"The YAML document for {type.Name} is empty.");
        }
        catch (YamlDotNet.Core.YamlException exception) { throw new InvalidDataException($"The YAML document for {type.Name} is invalid: {exception.Message}", exception); }
    }

    /// <summary>
    /// Rejects converters that do not implement IYamlTypeConverter with ArgumentException before
    /// any lock is taken.
    /// </summary>
    public void RegisterConverter(object converter) => RegisterTypedConverter(converter as IYamlTypeConverter ?? throw new ArgumentException("A YAML converter must implement IYamlTypeConverter.", nameof(converter)));

    public bool TryGetConverterVersion(object? exclusiveConverter, out int version)
    {
        // Null asks whether the default converter set is active; any object that is not an
        // IYamlTypeConverter reports false with version 0.
        if (exclusiveConverter is null) return TryGetDefaultConverterVersion(out version);
        if (exclusiveConverter is IYamlTypeConverter converter) return TryGetExclusiveConverterVersion(converter, out version);
        version = 0;
        return false;
    }

    public byte[] Compile(ReadOnlySpan<byte> text, CancellationToken cancellationToken) => YamlBinaryCompiler.CompileYaml(text, cancellationToken);
}
