using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Text;
using MelreTra.Platform;

namespace MelreTra;

/// <summary>
/// Provides YAML serialization and deserialization with custom converter integration.
/// </summary>
/// <example>
/// <code>
/// var color = YamlUtility.Deserialize&lt;Color32&gt;(
///     YamlUtility.Serialize(new Color32(255, 128, 0)));
/// </code>
/// </example>
public static class YamlUtility
{
    /// <summary>
    /// Gets the default converter version from the active codec, or zero when no codec is registered.
    /// </summary>
    /// <param name="version">The default converter version.</param>
    /// <returns>
    /// True when the version is available; otherwise, false.
    /// </returns>
    internal static bool TryGetDefaultConverterVersion(out int version)
    {
        // With no codec registered, this reports success with version zero, unlike
        // TryGetExclusiveConverterVersion, which reports failure in the same case.
        ITextDataCodec? generatedCodec = TextDataSerialization.Codec;
        if (generatedCodec is not null)
        {
            // A null converter set asks the codec for its default version rather than the version
            // of one specific set.
            return generatedCodec.TryGetConverterVersion(null, out version);
        }

        version = 0;
        return true;
    }

    /// <summary>
    /// Gets the cache version for the converter instance supplied by an options collection.
    /// </summary>
    /// <param name="expected">The converter set to inspect.</param>
    /// <param name="version">The converter set version.</param>
    /// <returns>True when the version is available; otherwise, false.</returns>
    public static bool TryGetExclusiveConverterVersion(object expected, out int version)
    {
        ArgumentNullException.ThrowIfNull(expected);
        ITextDataCodec? generatedCodec = TextDataSerialization.Codec;
        if (generatedCodec is not null)
        {
            return generatedCodec.TryGetConverterVersion(expected, out version);
        }

        // Without a codec no set can be inspected, so version zero comes with a false result and
        // callers must not treat it as a real version.
        version = 0;
        return false;
    }

    /// <summary>
    /// Registers a YAML converter for serialization.
    /// </summary>
    /// <typeparam name="T">The converter type.</typeparam>
    /// <param name="converter">The converter to register.</param>
    public static void RegisterConverter<
        [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicMethods | DynamicallyAccessedMemberTypes.Interfaces)] T>(T converter)
    {
        ArgumentNullException.ThrowIfNull(converter);
        // RequireCodec is used because registering needs a codec to receive the converter.
        TextDataSerialization.RequireCodec().RegisterConverter(converter);
    }

    /// <summary>
    /// Removes converters declared by an assembly.
    /// </summary>
    /// <param name="assembly">The owning assembly.</param>
    public static void UnregisterConverters(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        // Unregistering with no codec does nothing, so it is allowed before any codec exists.
        TextDataSerialization.Codec?.UnregisterConverters(assembly);
    }

    /// <summary>
    /// Serializes an object to YAML as UTF-8 bytes.
    /// </summary>
    /// <param name="value">The object to serialize.</param>
    /// <returns>UTF-8 YAML bytes.</returns>
    public static byte[] SerializeToUtf8Bytes(object value) => Utf8.GetBytes(Serialize(value));

    /// <summary>
    /// Serializes an object to YAML text.
    /// </summary>
    /// <param name="value">The object to serialize.</param>
    /// <returns>YAML text.</returns>
    public static string Serialize(object value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Callbacks run before the codec reads the object, so any state they prepare is what gets
        // written.
        SerializationCallbackUtility.BeforeSerialize(value);
        return TextDataSerialization.RequireCodec().Serialize(value);
    }

    /// <summary>
    /// Deserializes a typed object from automatically detected YAML or binary data.
    /// </summary>
    /// <typeparam name="T">The expected object type.</typeparam>
    /// <param name="yaml">The complete UTF-8 or binary document.</param>
    /// <param name="strict">True when unmapped members should fail.</param>
    /// <returns>The deserialized object.</returns>
    public static T Deserialize<T>(ReadOnlySpan<byte> yaml, bool strict = false)
    {
        // Binary data is detected first because it is not UTF-8 text and would fail decoding
        // below.
        if (BinaryDataSerializer.IsBinaryData(yaml))
        {
            return BinaryDataSerializer.Deserialize<T>(yaml, strict);
        }

        try
        {
            // The strict decoder throws on malformed bytes instead of substituting replacement
            // characters.
            return Deserialize<T>(Utf8.GetString(yaml), strict);
        }
        catch (DecoderFallbackException exception)
        {
            // Decoding failures are rethrown as InvalidDataException so callers see one data-error
            // type for a bad document.
            throw new InvalidDataException("The YAML document is not valid UTF-8.", exception);
        }
    }

    /// <summary>
    /// Deserializes a typed object from YAML.
    /// </summary>
    /// <typeparam name="T">The expected object type.</typeparam>
    /// <param name="yaml">The YAML text.</param>
    /// <param name="strict">True to fail when YAML contains unmapped members.</param>
    /// <returns>The deserialized object.</returns>
    /// <example>
    /// <code>
    /// var color = YamlUtility.Deserialize&lt;Color32&gt;(
    ///     "R: 255&#10;G: 128&#10;B: 0&#10;A: 255");
    /// </code>
    /// </example>
    public static T Deserialize<T>(string yaml, bool strict = false)
    {
        return (T)Deserialize(yaml, typeof(T), strict);
    }

    /// <summary>
    /// Deserializes an object from YAML.
    /// </summary>
    /// <param name="yaml">The YAML text.</param>
    /// <param name="type">The expected object type.</param>
    /// <param name="strict">True to fail when YAML contains unmapped members.</param>
    /// <returns>The deserialized object.</returns>
    public static object Deserialize(string yaml, Type type, bool strict = false)
    {
        // Empty or whitespace-only text is rejected here, so an empty file passed through Load
        // fails with ArgumentException.
        ArgumentException.ThrowIfNullOrWhiteSpace(yaml);
        ArgumentNullException.ThrowIfNull(type);
        object value = TextDataSerialization.RequireCodec().Deserialize(yaml, type, strict);
        // AfterDeserialize runs only on the fully built object, after the codec returns.
        SerializationCallbackUtility.AfterDeserialize(value, notifyUnityObjectLifecycle: true);
        return value;
    }

    /// <summary>
    /// Loads and deserializes YAML from a file using runtime services.
    /// </summary>
    /// <typeparam name="T">The expected object type.</typeparam>
    /// <param name="path">The file path.</param>
    /// <returns>The deserialized object.</returns>
    public static T Load<T>(string path)
    {
        return Load<T>(
            path,
            RuntimeServices.FileSystem,
            RuntimeServices.PathService);
    }

    /// <summary>
    /// Loads and deserializes YAML from a file.
    /// </summary>
    /// <typeparam name="T">The expected object type.</typeparam>
    /// <param name="path">The file path.</param>
    /// <param name="fileSystem">The file utility to use.</param>
    /// <param name="pathService">The path utility to use.</param>
    /// <returns>The deserialized object.</returns>
    public static T Load<T>(string path, FileUtility fileSystem, PathUtility pathService)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(fileSystem);
        ArgumentNullException.ThrowIfNull(pathService);
        string fullPath = pathService.GetFullPath(path);
        // The file is read as text and passed to the string overload, so binary detection does not
        // happen on this path.
        return Deserialize<T>(fileSystem.ReadAllText(fullPath));
    }

    /// <summary>
    /// Loads and deserializes YAML from a file using runtime services.
    /// </summary>
    /// <param name="path">The file path.</param>
    /// <param name="type">The expected object type.</param>
    /// <returns>The deserialized object.</returns>
    public static object Load(string path, Type type)
    {
        return Load(
            path,
            type,
            RuntimeServices.FileSystem,
            RuntimeServices.PathService);
    }

    /// <summary>
    /// Loads and deserializes YAML from a file.
    /// </summary>
    /// <param name="path">The file path.</param>
    /// <param name="type">The expected object type.</param>
    /// <param name="fileSystem">The file utility to use.</param>
    /// <param name="pathService">The path utility to use.</param>
    /// <returns>The deserialized object.</returns>
    public static object Load(string path, Type type, FileUtility fileSystem, PathUtility pathService)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(type);
        ArgumentNullException.ThrowIfNull(fileSystem);
        ArgumentNullException.ThrowIfNull(pathService);
        string fullPath = pathService.GetFullPath(path);
        return Deserialize(fileSystem.ReadAllText(fullPath), type);
    }

    /// <summary>
    /// Serializes an object and writes it to a file.
    /// </summary>
    /// <param name="value">The object to serialize.</param>
    /// <param name="path">The destination path.</param>
    public static void Save(object value, string path)
    {
        ArgumentNullException.ThrowIfNull(value);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Runtime-only objects are refused before any directory or file is touched.
        if (value is BObject { IsRuntimeOnly: true })
            throw new InvalidOperationException("Runtime objects are transient and cannot be saved.");
        FileUtility fileSystem = RuntimeServices.FileSystem;
        PathUtility pathService = RuntimeServices.PathService;
        string fullPath = pathService.GetFullPath(path);
        // A path with no directory part, such as a root, falls back to the current directory.
        string directory = pathService.GetDirectoryName(fullPath) ?? RuntimeServices.PlatformService.CurrentDirectory;
        // The directory must exist before the temporary file can be created in it.
        fileSystem.CreateDirectory(directory);

        // A temporary file in the destination directory avoids exposing an
        // incomplete asset if process execution stops mid-write.
        string temporaryPath = pathService.Combine(directory, $".{pathService.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        // The temporary name starts with a dot, and the GUID keeps concurrent saves of the same
        // file from sharing one temporary file.
        try
        {
            fileSystem.WriteAllText(temporaryPath, Serialize(value));
            // The move replaces any existing file at the destination, so the old asset stays
            // intact until the new text is fully written.
            fileSystem.MoveFile(temporaryPath, fullPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file is gone; this only removes leftovers when
            // writing or moving threw.
            if (fileSystem.FileExists(temporaryPath))
            {
                fileSystem.DeleteFile(temporaryPath);
            }
        }
    }

    /// <summary>
    /// No byte-order mark is written, and invalid bytes throw instead of being replaced.
    /// </summary>
    private static readonly Encoding Utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
}
