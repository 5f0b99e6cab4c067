/*
 * Three-way merges serialized prefab hierarchies through their JSON form, where baseline is the
 * common ancestor, current holds local edits and source holds upstream. MergeNode recurses through
 * objects and through keyed arrays, matching items by Id or Name. It hands Graph objects to
 * MergeGraph, which groups members linked by managed references and renumbers their object ids so
 * the three copies compare. MergeGraph then merges each group and renumbers the result into one id
 * space.
 */
namespace MelreTra.Serialization;

using System.Text.Json;
using System.Text.Json.Nodes;

internal static class PrefabMerge
{
    /// <summary>
    /// The root is merged under the property name GameObjects, so if a hierarchy serializes to an
    /// array, its items are matched by Id.
    /// </summary>
    internal static SerializedHierarchy Merge(SerializedHierarchy baseline, SerializedHierarchy current, SerializedHierarchy source)
        => SerializedHierarchy.FromJson(MergeNode(baseline.ToJson(), current.ToJson(), source.ToJson(), "GameObjects"));
    /// <summary>
    /// Compares by serialized content, so two separate instances that serialize alike are equal.
    /// </summary>
    internal static bool Equal<T>(T left, T right)
        => JsonNode.DeepEquals(JsonSerializer.SerializeToNode(left), JsonSerializer.SerializeToNode(right));

    private static JsonNode? MergeNode(JsonNode? baseline, JsonNode? current, JsonNode? source, string property)
    {
        // Where the local side left a value untouched, upstream wins outright, and this includes
        // deletion when source is null.
        if (JsonNode.DeepEquals(baseline, current)) return source?.DeepClone();
        if (baseline is JsonObject oldObject && current is JsonObject changedObject && source is JsonObject keptObject)
        {
            if (property == "Graph") return MergeGraph(oldObject, changedObject, keptObject);
            var result = (JsonObject)keptObject.DeepClone();
            foreach (var name in oldObject.Select(pair => pair.Key).Union(changedObject.Select(pair => pair.Key)))
            {
                // A key removed locally stays removed even if upstream still has it, a key added
                // locally overrides upstream, and a key removed upstream and unchanged locally
                // stays removed.
                if (!changedObject.ContainsKey(name)) result.Remove(name);
                else if (!oldObject.ContainsKey(name)) result[name] = changedObject[name]?.DeepClone();
                else if (!keptObject.ContainsKey(name) && JsonNode.DeepEquals(oldObject[name], changedObject[name])) result.Remove(name);
                else result[name] = MergeNode(oldObject[name], changedObject[name], keptObject[name], name);
            }
            return result;
        }
        if (baseline is JsonArray oldArray && current is JsonArray changedArray && source is JsonArray keptArray &&
            property is "GameObjects" or "Components" or "Members")
        {
            var key = property == "Members" ? "Name" : "Id";
            var oldItems = Index(oldArray, key);
            var changedItems = Index(changedArray, key);
            var keptItems = Index(keptArray, key);
            var result = new JsonArray();
            foreach (var id in keptItems.Keys.Union(changedItems.Keys))
            {
                // An item that was in the baseline and is now missing on either side counts as
                // deleted and is dropped. An item still present on both sides is merged
                // recursively. An id that is new on both sides takes the local copy.
                if (oldItems.TryGetValue(id, out var oldItem) && (!changedItems.TryGetValue(id, out var changedItem) || !keptItems.TryGetValue(id, out var keptItem)))
                    continue;
                result.Add(oldItems.TryGetValue(id, out oldItem) ? MergeNode(oldItem, changedItems[id], keptItems[id], "") : (changedItems.TryGetValue(id, out changedItem) ? changedItem : keptItems[id])?.DeepClone());
            }
            return result;
        }
        // Scalars, mismatched node kinds and unkeyed arrays that changed locally keep the local
        // value whole.
        return current?.DeepClone();
    }
    /// <summary>
    /// Throws if an item is null or lacks the key, and duplicate keys also make ToDictionary throw.
    /// </summary>
    private static Dictionary<string, JsonNode?> Index(JsonArray items, string key) => items.ToDictionary(item => item?[key]?.GetValue<string>() ?? throw new InvalidDataException("Prefab collection has no " + key + "."), item => item, StringComparer.Ordinal);
    private static JsonObject MergeGraph(JsonObject baseline, JsonObject current, JsonObject source)
    {
        var objectsByGraph = new[] { baseline, current, source }.Select(graph => Index((JsonArray)graph["Members"]!, "Name")).ToArray();
        // Union-find over every member name in all three graphs, where each name starts as its own
        // parent and Find compresses the paths it follows.
        var parents = objectsByGraph.SelectMany(index => index.Keys).ToArray().Distinct(StringComparer.Ordinal).ToDictionary(name => name, name => name);

        static string Find(Dictionary<string, string> values, string name) => values[name] == name ? name : values[name] = Find(values, values[name]);

        foreach (var members in objectsByGraph)
        {
            var owners = new Dictionary<int, string>();
            foreach (var member in members)
                foreach (var node in Values(member.Value))
                    if (node["ObjectId"]?.GetValue<int>() is { } objectId && objectId > 0)
                        owners[objectId] = member.Key;
            // A member whose ReferenceId points at another member's ObjectId is joined with that
            // owner. Members linked in any of the three graphs therefore end up in one group.
            foreach (var member in members)
                foreach (var node in Values(member.Value))
                    if (node["ReferenceId"]?.GetValue<int>() is > 0 and var reference && owners.TryGetValue(reference, out var owner))
                        parents[Find(parents, member.Key)] = Find(parents, owner);
        }

        var result = new JsonArray();
        int nextId = 0;
        foreach (var group in parents.Keys.ToArray().GroupBy(name => Find(parents, name)))
        {
            var members = group.ToHashSet(StringComparer.Ordinal);
            var graphs = new[] { baseline, current, source }.Select(graph => new JsonArray([.. graph["Members"]!.AsArray().Where(item => members.Contains(item!["Name"]!.GetValue<string>())).Select(item => item!.DeepClone())])).ToArray();
            // Each copy is renumbered from zero in traversal order, so identical structures get
            // identical ids. For example, ObjectIds 7 and 3 become 1 and 2, and a ReferenceId of 3
            // becomes 2.
            foreach (var items in graphs)
            {
                int offset = 0;
                Renumber(items, ref offset);
            }
            // A group containing a Reference node is taken whole rather than merged: the upstream
            // copy if the local copy is unchanged, otherwise the local copy.
            var merged = graphs.Any(ContainsReference) ? (JsonArray)(JsonNode.DeepEquals(graphs[0], graphs[1]) ? graphs[2] : graphs[1]).DeepClone() : (JsonArray)MergeNode(graphs[0], graphs[1], graphs[2], "Members")!;
            // nextId carries across groups, so object ids stay unique in the merged Members array.
            Renumber(merged, ref nextId);
            foreach (var member in merged) result.Add(member!.DeepClone());
        }
        return new JsonObject { ["Version"] = source["Version"]!.DeepClone(), ["Members"] = result };
    }
    private static IEnumerable<JsonObject> Values(JsonNode? node)
    {
        // Yields every object that has a Kind key, each parent before its nested children.
        if (node is JsonObject value) { if (value.ContainsKey("Kind")) yield return value; foreach (var child in value) foreach (var item in Values(child.Value)) yield return item; }
        else if (node is JsonArray array) foreach (var child in array) foreach (var item in Values(child)) yield return item;
    }
    private static void Renumber(JsonNode? node, ref int nextId)
    {
        var nodes = Values(node).ToArray();
        var remap = new Dictionary<int, int>();
        foreach (var value in nodes)
            if (value["ObjectId"]?.GetValue<int>() is { } id && id > 0)
            {
                remap.TryAdd(id, ++nextId);
                value["ObjectId"] = nextId;
            }
        // References are rewritten only after every ObjectId has been numbered, so they may point
        // forward. A reference to an id not found in this node throws.
        foreach (var value in nodes)
            if (value["ReferenceId"]?.GetValue<int>() is { } id && id > 0)
                value["ReferenceId"] = remap.TryGetValue(id, out var mapped) ? mapped : throw new InvalidDataException("Prefab override contains an unresolved managed reference.");
    }
    private static bool ContainsReference(JsonNode? value) => value is JsonObject node ? node["Kind"]?.GetValue<string>() == "Reference" || node.Any(pair => ContainsReference(pair.Value)) : value is JsonArray array && array.Any(ContainsReference);
}
