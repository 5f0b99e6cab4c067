/*
 * Deep-copies a component graph so that no list or data node is shared with the source; strings
 * and ints are assigned directly, since strings are immutable. Clone starts from the top-level
 * members, then CopyMembers and CopyValue call each other for every nested value, item, member and
 * dictionary entry. Each copy goes into a freshly constructed destination whose lists start empty,
 * because the copy appends rather than replaces.
 */
namespace MelreTra.Serialization;

internal static class ComponentGraphClone
{
    internal static ComponentGraphData Clone(ComponentGraphData graph)
    {
        ArgumentNullException.ThrowIfNull(graph);
        var result = new ComponentGraphData { Version = graph.Version };
        CopyMembers(graph.Members, result.Members); return result;
    }
    private static void CopyMembers(List<SerializedMemberData> source, List<SerializedMemberData> destination)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Sized up front so adding each copied member does not regrow the list.
        destination.EnsureCapacity(source.Count);
        foreach (var member in source) { var copy = new SerializedMemberData { Name = member.Name }; CopyValue(member.Value, copy.Value); destination.Add(copy); }
    }
    private static SerializedValueData Clone(SerializedValueData value) { var result = new SerializedValueData(); CopyValue(value, result); return result; }
    private static void CopyValue(SerializedValueData source, SerializedValueData destination)
    {
        destination.Kind = source.Kind; destination.Type = source.Type; destination.Value = source.Value; destination.ObjectId = source.ObjectId; destination.ReferenceId = source.ReferenceId;
        // AddRange appends, so a destination already holding dimensions would keep them ahead of
        // the copied ones.
        ArgumentNullException.ThrowIfNull(source.Dimensions); destination.Dimensions.AddRange(source.Dimensions);
        ArgumentNullException.ThrowIfNull(source.Items);
        destination.Items.EnsureCapacity(source.Items.Count);
        foreach (var item in source.Items) destination.Items.Add(Clone(item)); CopyMembers(source.Members, destination.Members);
        ArgumentNullException.ThrowIfNull(source.Entries);
        destination.Entries.EnsureCapacity(source.Entries.Count);
        foreach (var entry in source.Entries) { var copy = new SerializedDictionaryEntryData(); CopyValue(entry.Key, copy.Key); CopyValue(entry.Value, copy.Value); destination.Entries.Add(copy); }
    }
}
