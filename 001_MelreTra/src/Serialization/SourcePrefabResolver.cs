/*
 * Flattens a prefab into a self-contained snapshot. Resolve recursively resolves a variant's base
 * and three-way merges the variant's objects onto it. It then expands each nested prefab reference
 * through ResolveReferences, which calls back into Resolve. A shared stack of asset ids catches
 * cycles, and each merge stores the upstream objects as the reference's new baseline.
 */
namespace MelreTra.Serialization;

/// <summary>Resolves source prefab chains, including variants and nested prefab references.</summary>
internal static class SourcePrefabResolver
{
    internal static PrefabDocumentSnapshot Resolve(PrefabAsset asset) => Resolve(asset, []);
    private static PrefabDocumentSnapshot Resolve(PrefabAsset asset, HashSet<Guid> stack)
    {
        // The id is removed again in finally, so one prefab may appear in sibling branches. Only a
        // prefab reached from itself, or a chain 64 levels deep, is rejected.
        if (stack.Count >= 64 || !stack.Add(asset.assetId)) throw new InvalidDataException("Cyclic or excessively deep prefab reference: " + asset.assetPath);
        try
        {
            var snapshot = PrefabDocumentSnapshot.CopyFrom(asset);
            if (snapshot.BaseReference is { } basePrefab)
            {
                var baseDocument = PrefabDocumentSnapshot.Map(Resolve(Load(basePrefab.Asset), stack), basePrefab, false);
                // The merge keeps only objects reachable from the variant root, and the variant's
                // own references take precedence over inherited ones.
                snapshot.SetObjects(PrefabMerge.Merge(basePrefab.Baseline, snapshot.Objects, baseDocument.Objects).Reachable(snapshot.Root));
                MergeReferences(snapshot.References, baseDocument.References, snapshot.Objects);
                basePrefab.SetBaseline(baseDocument.Objects.Clone());
            }
            ResolveReferences(snapshot.Objects, snapshot.References, stack);
            snapshot.Validate();
            return snapshot;
        }
        finally { stack.Remove(asset.assetId); }
    }

    internal static PrefabAsset Load(string reference)
    {
        // The guid: prefix matches in any case. If no asset has that guid, the whole string is
        // then tried as a path.
        var asset = reference.StartsWith("guid:", StringComparison.OrdinalIgnoreCase) ? BAsset.LoadByGuid<PrefabAsset>(reference[5..]) ?? BAsset.Load<PrefabAsset>(reference) : BAsset.Load<PrefabAsset>(reference);
        return asset ?? throw new InvalidDataException("Referenced prefab is missing: " + reference);
    }
    internal static string Reference(PrefabAsset asset)
    {
        var source = asset.sourcePath;
        var files = RuntimeServices.GetRequiredService<MelreTra.Platform.FileUtility>();
        // Uses the asset path when the asset has no guid, or when its source file exists without a
        // .meta file beside it.
        return files.FileExists(source) && !files.FileExists(source + ".meta") || string.IsNullOrEmpty(asset.guid) ? asset.assetPath : "guid:" + asset.guid;
    }
    internal static void ResolveReferences(SerializedHierarchy objects, PrefabReferenceSet references) => ResolveReferences(objects, references, []);
    private static void ResolveReferences(SerializedHierarchy objects, PrefabReferenceSet references, HashSet<Guid> stack)
    {
        var pendingRoots = new List<Guid>(references.Count);
        foreach (var reference in references)
            pendingRoots.Add(reference.Root);
        // Sorted by objects.Depth, and the list grows during the loop as nested references are
        // appended.
        pendingRoots = [.. pendingRoots.OrderBy(objects.Depth)];
        var resolvedRoots = new HashSet<Guid>();
        for (int index = 0; index < pendingRoots.Count; index++)
        {
            var root = pendingRoots[index];
            if (!resolvedRoots.Add(root)) continue;
            // A root that an earlier merge removed is skipped.
            if (references.Find(root) is { } reference && objects.Contains(root))
            {
            var source = PrefabDocumentSnapshot.Map(Resolve(Load(reference.Asset), stack), reference, true);
            // The upstream subtree is attached under the local root's parent so that both sides
            // sit in the same place before merging.
            source.Objects.SetParent(root, objects.ParentOf(root));
            var current = objects.Reachable(root);
            var merged = PrefabMerge.Merge(reference.Baseline, current, source.Objects).Reachable(root);
            objects.Replace(current, merged);
            reference.SetBaseline(source.Objects.Clone());
            MergeReferences(references, source.References, objects);
            foreach (var nested in source.References)
                if (!resolvedRoots.Contains(nested.Root)) pendingRoots.Add(nested.Root);
            }
        }
        var ids = objects.CollectObjectIds();
        references.RemoveWhere(reference => !ids.Contains(reference.Root));
    }
    private static void MergeReferences(PrefabReferenceSet current, PrefabReferenceSet inherited, SerializedHierarchy objects)
    {
        var ids = objects.CollectObjectIds();
        current.RemoveWhere(reference => !ids.Contains(reference.Root));
        foreach (var reference in inherited)
            if (ids.Contains(reference.Root) && current.Find(reference.Root) is null)
                current.Add(reference);
    }
}
