/*
 * Serves both prefab backend interfaces from one object, with each method delegating to a static
 * resolver, merge or authoring helper.
 */
using MelreTra.DependencyInjection;
namespace MelreTra.Serialization;

internal sealed class SourcePrefabBackend : IPrefabResolutionBackend, IPrefabAuthoringBackend
{
    /// <summary>
    /// Runs when the module loads, so the same instance is the default for both interfaces before
    /// other code in the module asks for them.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Register()
    {
        var backend = new SourcePrefabBackend();
        RuntimeServiceContributions.RegisterDefault<IPrefabResolutionBackend>(backend);
        RuntimeServiceContributions.RegisterDefault<IPrefabAuthoringBackend>(backend);
    }

    public PrefabDocumentSnapshot Resolve(PrefabAsset asset) => SourcePrefabResolver.Resolve(asset);
    public PrefabAsset Load(string reference) => SourcePrefabResolver.Load(reference);
    public string Reference(PrefabAsset asset) => SourcePrefabResolver.Reference(asset);
    public void ResolveReferences(SerializedHierarchy objects, PrefabReferenceSet references) => SourcePrefabResolver.ResolveReferences(objects, references);
    public SerializedHierarchy Merge(SerializedHierarchy baseline, SerializedHierarchy current, SerializedHierarchy source) => PrefabMerge.Merge(baseline, current, source);
    public PrefabAsset SaveVariant(GameObject root, PrefabAsset basePrefab, string path, Guid? assetId)
        => SourcePrefabAuthoring.SaveVariant(root, basePrefab, path, assetId);
}
