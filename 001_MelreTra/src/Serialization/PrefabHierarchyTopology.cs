/*
 * Graph helpers over prefab GameObject data: listing each object's own, transform and component
 * ids, collecting objects reachable from a root breadth-first through parent links, and counting
 * the length of a parent chain.
 */
using System.Linq;

namespace MelreTra.Serialization;

internal static class PrefabHierarchyTopology
{
    /// <summary>
    /// The null check sits outside the iterator so it throws when Ids is called, not on first
    /// enumeration.
    /// </summary>
    internal static IEnumerable<Guid> Ids(IEnumerable<GameObjectData> objects)
    { ArgumentNullException.ThrowIfNull(objects); return EnumerateIds(objects); }
    private static IEnumerable<Guid> EnumerateIds(IEnumerable<GameObjectData> objects)
    { foreach (var item in objects) { var id = item.Id; var transformId = item.Transform.Id; var components = item.Components; ArgumentNullException.ThrowIfNull(components); yield return id; yield return transformId; foreach (var component in components) yield return component.Id; } }
    internal static List<GameObjectData> Reachable(IEnumerable<GameObjectData> objects, Guid root)
    {
        var source = objects as ICollection<GameObjectData> ?? objects.ToArray();
        // ToDictionary throws if two objects share an id; the lookup groups children under their
        // parent id.
        var byId = source.ToDictionary(item => item.Id); var children = source.Where(item => item.Parent is not null).ToLookup(item => item.Parent!.Value);
        var pending = new Queue<Guid>(); pending.Enqueue(root); var result = new List<GameObjectData>(); var seen = new HashSet<Guid>();
        while (pending.TryDequeue(out var id))
        {
            // With unique ids and one parent per object, an id can only come back through a parent
            // chain looping to the root.
            if (!seen.Add(id)) throw new InvalidDataException("Prefab hierarchy contains a cycle.");
            // A root id matching no object is skipped, so the result is empty.
            if (!byId.TryGetValue(id, out var item)) continue;
            result.Add(item); foreach (var child in children[id]) pending.Enqueue(child.Id);
        }
        return result;
    }
    internal static int Depth(Guid root, List<GameObjectData> objects)
    {
        var current = root; var seen = new HashSet<Guid>();
        while (seen.Add(current) && objects.FirstOrDefault(item => item.Id == current)?.Parent is { } parent) current = parent;
        return seen.Count;
    }
}
