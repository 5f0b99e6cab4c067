/*
 * Data shapes for a serialized component graph: a versioned list of named members, each holding a
 * value node with kind, type and text fields, object and reference ids, and nested dimensions,
 * items, members and dictionary entries. Strings start empty and lists and child nodes exist from
 * construction. FixedScalarText parses comma-separated text into a fixed-length Fix64 span.
 */
namespace MelreTra.Serialization;

internal sealed class ComponentGraphData
{
    public int Version { get; set; } = 1;
    public List<SerializedMemberData> Members { get; set; } = [];
}

internal static class FixedScalarText
{
    internal static void Parse(string value, Span<Fix64> destination)
    {
        // The comma count must equal the span length minus one: "1, 2, 3" fills a span of three,
        // "1,2" for three throws before any parsing, and an empty span always throws.
        var remaining = value.AsSpan(0, value.Length); if (remaining.Count(',') != destination.Length - 1) throw new FormatException($"Expected {destination.Length} comma-separated values.");
        for (int i = 0; i < destination.Length; i++)
        {
            // Only the last value has no comma after it; it is trimmed, parsed, and ends the loop.
            var cut = remaining.IndexOf(','); if (cut < 0) { destination[i] = Fix64.Parse(remaining.Trim()); return; }
            destination[i] = Fix64.Parse(remaining[..cut].Trim()); remaining = remaining[(cut + 1)..];
        }
    }
}

internal sealed class SerializedMemberData
{
    public string Name { get; set; } = string.Empty;
    public SerializedValueData Value { get; set; } = new();
}

internal sealed class SerializedValueData
{
    public string Kind { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public int ObjectId { get; set; }
    public int ReferenceId { get; set; }
    public List<int> Dimensions { get; set; } = [];
    public List<SerializedValueData> Items { get; set; } = [];
    public List<SerializedMemberData> Members { get; set; } = [];
    public List<SerializedDictionaryEntryData> Entries { get; set; } = [];
}

internal sealed class SerializedDictionaryEntryData
{
    public SerializedValueData Key { get; set; } = new();
    public SerializedValueData Value { get; set; } = new();
}
