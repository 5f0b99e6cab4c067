/*
 * Checks that one settings object survives every serializer in this code: YAML text, YAML saved to
 * disk, YAML compiled to binary data, JSON and XML. A shared sample and a shared checker define
 * the expected values, so every round trip is judged the same way. Other tests cover strict mode,
 * duplicate keys, truncated binary input, the legacy raw-value form of Fix64, and the refusal to
 * save runtime-only scenes.
 */
using System.Text;

namespace MelreTra.Tests;

public sealed class Settings
{
    public string Title { get; set; } = "Untitled";
    /// <summary>
    /// The true default means a serializer that dropped false values would read back true, so the
    /// sample sets false.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public Fix64 Speed { get; set; }
    public List<int> Levels { get; set; } = [];
    public Dictionary<string, string> Labels { get; set; } = [];
    [SerializationMember(Alias = "ID")]
    public string Identifier { get; set; } = string.Empty;
    /// <summary>
    /// The sample sets this to "gone", but the member is skipped, so a read-back object keeps its
    /// initializer value "kept".
    /// </summary>
    [SerializationIgnore]
    public string Cache { get; set; } = "kept";
}

public class SerializationTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so YAML setup runs before every test.
    /// </summary>
    public SerializationTests() => YamlSerialization.Initialize();

    private static Settings Sample() => new()
    {
        Title = "Level One", Enabled = false, Speed = Fix64.Parse("2.5"), Levels = [1, 2], Labels = { ["a"] = "b" }, Identifier = "x1", Cache = "gone",
    };

    private static void AssertSample(Settings value)
    {
        Assert.Equal("Level One", value.Title);
        Assert.False(value.Enabled);
        Assert.Equal(Fix64.Parse("2.5"), value.Speed);
        Assert.Equal([1, 2], value.Levels);
        Assert.Equal("b", value.Labels["a"]);
        Assert.Equal("x1", value.Identifier);
        Assert.Equal("kept", value.Cache);
    }

    [Fact]
    public void Yaml_round_trips_with_aliases_ignored_members_and_false_over_a_true_default()
    {
        var yaml = YamlUtility.Serialize(Sample());
        // The alias is written exactly as "ID", while other keys appear in lower camel case, as
        // "title:" below shows.
        Assert.Contains("ID: x1", yaml);
        Assert.DoesNotContain("cache", yaml);
        AssertSample(YamlUtility.Deserialize<Settings>(yaml));
        AssertSample(YamlUtility.Deserialize<Settings>(yaml, strict: true));
    }

    [Fact]
    public void Yaml_refuses_duplicate_keys_and_unknown_keys_in_strict_mode()
    {
        Assert.Throws<InvalidDataException>(() => YamlUtility.Deserialize<Settings>("title: a\ntitle: b\n"));
        // Outside strict mode an unknown key is skipped; strict mode turns the same input into an
        // error.
        Assert.Equal("a", YamlUtility.Deserialize<Settings>("title: a\nextra: 1\n").Title);
        Assert.Throws<InvalidDataException>(() => YamlUtility.Deserialize<Settings>("title: a\nextra: 1\n", strict: true));
        // Whitespace-only input is an argument error, not a data error.
        Assert.Throws<ArgumentException>(() => YamlUtility.Deserialize<Settings>("  "));
    }

    [Fact]
    public void Yaml_save_then_load_through_runtime_services()
    {
        // A fresh GUID folder keeps runs apart; Save must create the missing directory.
        var path = Path.Combine(Path.GetTempPath(), $"melretra-{Guid.NewGuid():N}", "settings.yaml");
        YamlUtility.Save(Sample(), path);
        AssertSample(YamlUtility.Load<Settings>(path));
        // Only the settings file remains, so saving leaves no side files behind.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!));
        Assert.Throws<InvalidOperationException>(() => YamlUtility.Save(new Scene { IsRuntimeOnly = true }, path));
    }

    [Fact]
    public void Compiled_binary_data_reads_back_like_the_yaml()
    {
        var bytes = BinaryDataSerializer.CompileYaml(Encoding.UTF8.GetBytes(YamlUtility.Serialize(Sample())));
        Assert.True(BinaryDataSerializer.IsBinaryData(bytes));
        // The byte overload of YamlUtility accepts compiled binary data as well as text.
        AssertSample(YamlUtility.Deserialize<Settings>(bytes));
        var unknown = BinaryDataSerializer.CompileYaml(Encoding.UTF8.GetBytes("title: a\nextra: [1, {b: 2}]\n"));
        Assert.Equal("a", BinaryDataSerializer.Deserialize<Settings>(unknown).Title);
        Assert.Throws<InvalidDataException>(() => BinaryDataSerializer.Deserialize<Settings>(unknown, strict: true));
        // Removing one trailing byte must fail as invalid data, not read a partial object.
        Assert.Throws<InvalidDataException>(() => BinaryDataSerializer.Deserialize<Settings>(bytes.AsSpan(0, bytes.Length - 1)));
        // Duplicate keys are refused at compile time, before any binary data exists.
        Assert.Throws<InvalidDataException>(() => BinaryDataSerializer.CompileYaml(Encoding.UTF8.GetBytes("a: 1\na: 2\n")));
        var legacy = BinaryDataSerializer.CompileYaml(Encoding.UTF8.GetBytes("speed: {rawValue: 6442450944}\n"));
        Assert.Equal(Fix64.Parse("1.5"), BinaryDataSerializer.Deserialize<Settings>(legacy, strict: true).Speed);
        // The mapping form with rawValue gives the same Fix64 from compiled binary and from YAML
        // text.
        Assert.Equal(Fix64.Parse("1.5"), YamlUtility.Deserialize<Settings>("speed: {rawValue: 6442450944}\n").Speed);
    }

    [Fact]
    public void Json_and_xml_round_trip()
    {
        AssertSample(JsonSerialization.Deserialize<Settings>(JsonSerialization.Serialize(Sample())));
        AssertSample(XmlSerialization.Deserialize<Settings>(XmlSerialization.Serialize(Sample()))!);
    }
}
