/*
 * Packs environment variables, plus variables whose values are file paths relative to a private
 * directory, into a versioned JSON object encoded as unpadded URL-safe Base64, and unpacks them
 * again. Encode validates every entry, writes the JSON and encodes it. Decode reverses the
 * encoding, checks size, UTF-8, JSON shape and version, validates each entry again and resolves
 * relative paths against the given directory. Apply sets the decoded pairs as process environment
 * variables. Both directions share the 1 MiB limit and the Validate rules.
 */
using System.Buffers.Text;
using System.Text;
using System.Text.Json;

namespace MelreTra.Hosting;

public static class HostLaunchEnvironment
{
    public const string ArgumentName = "melretraEnvironment";
    private const int MaximumPayloadBytes = 1024 * 1024;
    /// <summary>
    /// No byte order mark, and invalid bytes throw, so malformed UTF-8 surfaces as
    /// DecoderFallbackException during Decode instead of being replaced silently.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);

    public static string Encode(IReadOnlyDictionary<string, string> environment, IReadOnlyDictionary<string, string>? relativeFiles = null)
    {
        ArgumentNullException.ThrowIfNull(environment);
        foreach (var pair in environment) Validate(pair.Key, pair.Value, false);
        if (relativeFiles is not null)
            foreach (var pair in relativeFiles)
            {
                Validate(pair.Key, pair.Value, true);
                // A name may appear in only one of the two maps; Decode enforces the same rule.
                if (environment.ContainsKey(pair.Key))
                    throw new InvalidDataException("A launch variable cannot have both a value and a relative file path.");
            }

        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteNumber("version", 1);
            WriteMap(writer, "environment", environment);
            if (relativeFiles is not null) WriteMap(writer, "relativeFiles", relativeFiles);
            writer.WriteEndObject();
        }
        // The limit applies to the JSON bytes before Base64 grows them by about a third.
        if (stream.Length > MaximumPayloadBytes) throw new InvalidDataException("Launch environment is too large.");
        // Base64url without padding: a 4-byte payload gives "xxxxxx==", which is sent as 6
        // characters.
        return Convert.ToBase64String(stream.GetBuffer(), 0, checked((int)stream.Length))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    public static IReadOnlyDictionary<string, string> Decode(string encoded, string privateFileDirectory)
    {
        ArgumentException.ThrowIfNullOrEmpty(encoded);
        ArgumentException.ThrowIfNullOrWhiteSpace(privateFileDirectory);
        // A cheap precheck only; 1 MiB of JSON encodes to about 1.4 million characters, and the
        // exact byte limit is checked after decoding.
        if (encoded.Length > (MaximumPayloadBytes * 2) || encoded.Any(character =>
                !char.IsAsciiLetterOrDigit(character) && character is not ('-' or '_')))
            throw new InvalidDataException("Invalid encoded launch environment.");

        string base64 = encoded.Replace('-', '+').Replace('_', '/');
        // Restores the trimmed padding: 6 characters become (6 + 3) / 4 * 4 = 8, so two '=' are
        // appended.
        base64 = base64.PadRight((base64.Length + 3) / 4 * 4, '=');
        byte[] buffer;
        try { buffer = Convert.FromBase64String(base64); }
        catch (FormatException exception) { throw new InvalidDataException("Invalid encoded launch environment.", exception); }
        if (buffer.Length > MaximumPayloadBytes) throw new InvalidDataException("Launch environment is too large.");

        JsonDocument json;
        try { json = JsonDocument.Parse(Utf8.GetString(buffer), new JsonDocumentOptions { MaxDepth = 8 }); }
        catch (Exception exception) when (exception is JsonException or DecoderFallbackException)
        {
            throw new InvalidDataException("Invalid launch environment JSON.", exception);
        }
        using (json)
        {
            var root = json.RootElement;
            // The version must be a JSON number equal to 1, so 1.0 passes but "1" does not.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("version", out var version) ||
                version.ValueKind != JsonValueKind.Number || !version.TryGetDouble(out var numeric) || numeric != 1d)
                throw new InvalidDataException("Unsupported launch environment version.");
            foreach (var property in root.EnumerateObject())
                if (property.Name is not ("version" or "environment" or "relativeFiles"))
                    throw new InvalidDataException("Unknown launch environment field.");

            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            void ReadMap(string name, bool relativeFile)
            {
                if (!root.TryGetProperty(name, out var map)) return;
                if (map.ValueKind != JsonValueKind.Object)
                    throw new InvalidDataException("Launch environment fields must be objects.");
                foreach (var property in map.EnumerateObject())
                {
                    // Names in the environment map must not also appear in relativeFiles.
                    var value = map.GetProperty(property.Name);
                    if (value.ValueKind != JsonValueKind.String)
                        throw new InvalidDataException("Launch environment values must be strings.");
                    string text = value.GetString()!;
                    Validate(property.Name, text, relativeFile);
                    if (relativeFile && root.TryGetProperty("environment", out var values) &&
                        values.TryGetProperty(property.Name, out _))
                        throw new InvalidDataException("A launch variable cannot have both a value and a relative file path.");
                    // '/' becomes the platform separator, so "config/app.json" resolves under
                    // privateFileDirectory; Validate has already rejected "." and ".." segments.
                    result[property.Name] = relativeFile
                        ? Path.GetFullPath(Path.Combine(privateFileDirectory, text.Replace('/', Path.DirectorySeparatorChar)))
                        : text;
                }
            }
            // Plain values are read first; the overlap check keeps relative-file entries from
            // replacing them.
            ReadMap("environment", false);
            ReadMap("relativeFiles", true);
            return result;
        }
    }

    public static void Apply(string encoded, string privateFileDirectory)
    {
        // Existing process variables with the same name are overwritten.
        foreach (var pair in Decode(encoded, privateFileDirectory))
            Environment.SetEnvironmentVariable(pair.Key, pair.Value);
    }

    private static void WriteMap(Utf8JsonWriter writer, string name, IReadOnlyDictionary<string, string> values)
    {
        writer.WriteStartObject(name);
        foreach (var pair in values) writer.WriteString(pair.Key, pair.Value);
        writer.WriteEndObject();
    }

    private static void Validate(string name, string value, bool relativeFile)
    {
        // A name must start with an ASCII letter or underscore, followed by letters, digits or
        // underscores, so "1PATH" and "MY-VAR" are rejected.
        if (string.IsNullOrEmpty(name) || (!char.IsAsciiLetter(name[0]) && name[0] != '_') ||
            name.Any(character => !char.IsAsciiLetterOrDigit(character) && character != '_'))
            throw new InvalidDataException("Invalid launch environment variable name.");
        if (value is null || value.Contains('\0'))
            throw new InvalidDataException("Invalid launch environment value.");
        if (!relativeFile) return;
        // Empty segments rule out leading, trailing or doubled slashes, and "." or ".." segments
        // rule out traversal, so "a/../b" fails.
        if (string.IsNullOrWhiteSpace(value) || value.Any(character => character < ' ' || @"\:<>""|?*".Contains(character)) ||
            value.Split('/').Any(part => part is "" or "." or ".."))
            throw new InvalidDataException("Launch file paths must be portable relative paths without traversal.");
    }
}
