/*
 * Keeps one process-wide string-to-string preference map, loaded lazily from an
 * IPlayerPrefsStorage resolved through RuntimeServices. The map is cached per storage object,
 * storage Identity and company/product/data-path scope. Typed getters and setters all go through
 * that string map: ints are formatted with the invariant culture, and Fix64 values with its own
 * ToString and TryParse. Edits stay in memory until Save serializes the map to YAML and writes it
 * to the storage.
 */
using System.Globalization;
using MelreTra.Platform;

namespace MelreTra;

public static class PlayerPrefs
{
    private static Dictionary<string, string>? _values;
    private static IPlayerPrefsStorage? _loadedStorage;
    private static object? _loadedIdentity;
    private static PlayerPrefsScope _loadedScope;

    public static bool HasKey(string key) => Values.ContainsKey(key);

    public static void DeleteKey(string key) => Values.Remove(key);

    public static void DeleteAll() => Values.Clear();

    public static string GetString(string key, string defaultValue = "") =>
        Values.GetValueOrDefault(key, defaultValue);

    /// <summary>
    /// A missing or unparsable entry yields defaultValue: "42" gives 42, while "abc" or an absent
    /// key gives the default.
    /// </summary>
    public static int GetInt(string key, int defaultValue = 0) =>
        int.TryParse(GetString(key, string.Empty), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : defaultValue;

    public static Fix64 GetFloat(string key, Fix64 defaultValue = default) =>
        Fix64.TryParse(GetString(key, string.Empty), out Fix64 value) ? value : defaultValue;

    /// <summary>
    /// A null value is stored as an empty string, so a later GetInt or GetFloat on that key returns
    /// its default.
    /// </summary>
    public static void SetString(string key, string value) =>
        Values[key] = value ?? string.Empty;

    public static void SetInt(string key, int value) =>
        SetString(key, value.ToString(CultureInfo.InvariantCulture));

    public static void SetFloat(string key, Fix64 value) =>
        SetString(key, value.ToString());

    public static void Save()
    {
        // Reading Values first re-resolves the storage and scope. If either changed since the last
        // access, unsaved edits are dropped and the newly loaded set is what gets written.
        var values = Values;
        string yaml = YamlUtility.Serialize(new PlayerPrefsData { Values = values });
        _loadedStorage!.Write(_loadedScope, yaml);
    }

    private static Dictionary<string, string> Values
    {
        get
        {
            IPlayerPrefsStorage storage = RuntimeServices.GetRequiredService<IPlayerPrefsStorage>();
            object? identity = storage.Identity;
            var scope = new PlayerPrefsScope(Application.companyName, Application.productName, Application.persistentDataPath);
            // A different storage object, a different Identity, or a changed company, product or
            // data path invalidates the cache, so the next access reloads from the new location.
            if (!ReferenceEquals(_loadedStorage, storage) || !ReferenceEquals(_loadedIdentity, identity) || !scope.Equals(_loadedScope))
            {
                _loadedStorage = storage;
                _loadedIdentity = identity;
                _loadedScope = scope;
                _values = null;
            }

            if (_values is not null)
                return _values;
            try
            {
                string? yaml = storage.Read(scope);
                // Absent or empty data and a document without values all load as an empty set.
                _values = string.IsNullOrWhiteSpace(yaml)
                    ? []
                    : YamlUtility.Deserialize<PlayerPrefsData>(yaml).Values ?? [];
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException or
                InvalidDataException or FormatException)
            {
                // Only these I/O and format failures are caught, and other exceptions propagate.
                // The empty set is cached, so loading is not retried until the scope changes.
                Debug.LogWarning($"Could not load PlayerPrefs: {exception.Message}");
                _values = [];
            }

            return _values;
        }
    }
}

/// <summary>The stored form of the player preferences.</summary>
public sealed class PlayerPrefsData
{
    /// <summary>
    /// May be null after deserialization; loading treats null as an empty set.
    /// </summary>
    public Dictionary<string, string>? Values { get; set; }
}
