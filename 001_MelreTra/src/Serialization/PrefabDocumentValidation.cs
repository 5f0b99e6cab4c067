/*
 * Rejects a prefab document with InvalidDataException unless format and version match, a
 * parentless root exists, object ids are unique, parents stay inside, all object, transform and
 * component ids differ, and every object is reachable from the root; the first failing check
 * decides the message.
 */
using System.Linq;

namespace MelreTra.Serialization;

internal static class PrefabDocumentValidation
{
    internal static void Validate(PrefabAssetData document)
    {
        if (document.Format != "MelreTra.Prefab") throw new InvalidDataException($"Unsupported document format '{document.Format}'.");
        if (document.Version is not (2 or 3)) throw new InvalidDataException($"Unsupported MelreTra prefab version {document.Version}.");
        if (document.GameObjects.Count == 0 || document.GameObjects.All(item => item.Id != document.Root)) throw new InvalidDataException("Prefab document has no valid root GameObject.");
        var ids = document.GameObjects.Select(item => item.Id).ToHashSet();
        if (ids.Count != document.GameObjects.Count) throw new InvalidDataException("Prefab document contains duplicate GameObject IDs.");
        if (document.GameObjects.Any(item => item.Parent is { } parent && !ids.Contains(parent))) throw new InvalidDataException("Prefab document contains a parent outside its hierarchy.");
        // Ids is enumerated twice, once into a set and once counted; a component reusing its
        // object's id makes the set one smaller.
        if (PrefabHierarchyTopology.Ids(document.GameObjects).ToHashSet().Count != PrefabHierarchyTopology.Ids(document.GameObjects).Count()) throw new InvalidDataException("Prefab contains duplicate object or component identities.");
        // Duplicate object ids were rejected above, so Single finds one root; Reachable throws its
        // own cycle error, and two objects parenting each other apart from the root are never
        // reached, so the count falls short.
        if (document.GameObjects.Single(item => item.Id == document.Root).Parent is not null || PrefabHierarchyTopology.Reachable(document.GameObjects, document.Root).Count != document.GameObjects.Count) throw new InvalidDataException("Prefab must contain a single, acyclic hierarchy.");
    }
}
