/*
 * Publishes a default asset reference resolver and three text-document codecs for scenes, prefabs
 * and managed assets, and clears the source loader when runtime assemblies are cleaned up. The
 * resolver keeps no state: every member hands the call to SourceAssetReferenceLoader. Each codec
 * writes to disk through DocumentFile.Write, which serializes into a temporary file beside the
 * target and then moves it over the target. The prefab and scene codecs pass parsing and
 * serialization through Document<T> with delegates of their own. When a prefab is saved from a
 * live GameObject, the asset id and base reference stored in the file it replaces are carried
 * over.
 */
using MelreTra.DependencyInjection;
using MelreTra.Platform;
using MelreTra.Serialization;

namespace MelreTra;

/// <summary>
/// Concrete source-reference resolver backed by the project catalog and loader.
/// </summary>
internal sealed class AssetReferenceResolver : IAssetReferenceResolver
{
    /// <summary>
    /// Called from the assembly's module initializer. The cleanup delegate ignores its argument and
    /// empties the source loader's state.
    /// </summary>
    internal static void Register()
    {
        RuntimeServiceContributions.RegisterDefault<IAssetReferenceResolver>(new AssetReferenceResolver());
        RuntimeServiceContributions.RegisterDefault<ISceneDocumentCodec>(new SceneDocumentCodec());
        RuntimeServiceContributions.RegisterDefault<IPrefabDocumentCodec>(new PrefabDocumentCodec());
        RuntimeServiceContributions
            .RegisterDefault<IManagedAssetDocumentCodec>(new ManagedAssetDocumentCodec());
        RuntimeAssemblyCleanup.Register(static _ => SourceAssetReferenceLoader.Clear());
    }

    /// <summary>
    /// Each member below forwards its arguments unchanged to the SourceAssetReferenceLoader member
    /// of the same or a shortened name.
    /// </summary>
    public long Generation => SourceAssetReferenceLoader.Generation;
    public BAsset Load(string path, Type type) => SourceAssetReferenceLoader.Load(path, type);
    public bool CanPrepareAsync(Type type) => SourceAssetReferenceLoader.CanPrepareAsync(type);
    public BTask<BAsset> LoadPreparedAsync(string path, Type type, AsyncLoadContext context)
        => SourceAssetReferenceLoader.LoadPreparedAsync(path, type, context);
    public BAsset LoadByGuid(string guid, Type type) => SourceAssetReferenceLoader.LoadByGuid(guid, type);
    public BAsset LoadSubAsset(string path, long localIdentifier, Type type)
        => SourceAssetReferenceLoader.LoadSubAsset(path, localIdentifier, type);
    public void Invalidate(string path) => SourceAssetReferenceLoader.Invalidate(path);
    public void Unload(BObject target) => SourceAssetReferenceLoader.Unload(target);
    public void PruneMissingFiles() => SourceAssetReferenceLoader.PruneMissingFiles();
    public void Clear() => SourceAssetReferenceLoader.Clear();
    public string? ResolveGuidPath(Guid guid) => SourceAssetReferenceLoader.ResolveGuidPath(guid);
    public Guid ResolveIdentity(string path, Type type) => SourceAssetReferenceLoader.ResolveIdentity(path, type);
    public bool TryReadMetadata(string path, out AssetReferenceMetadata metadata)
        => SourceAssetReferenceLoader.TryReadMeta(path, out metadata);
    public AssetReferenceMetadata ReadSubAssetMetadata(string metadataPath)
        => SourceAssetReferenceLoader.ReadSubAssetMeta(metadataPath);
}

/// <summary>Shared atomic text-document publish path.</summary>
internal static class DocumentFile
{
    /// <summary>
    /// The serialize delegate runs only after the directory exists, so a throwing serializer leaves
    /// the destination as it was. For path "Levels/a.scene", the temporary file is ".a.scene.&lt;32
    /// hex digits&gt;.tmp" in the destination's own directory, so the move never crosses
    /// directories.
    /// </summary>
    internal static void Write(string path, Func<string> serialize)
    {
        var files = RuntimeServices.GetRequiredService<FileUtility>();
        var pathUtility = RuntimeServices.GetRequiredService<PathUtility>();
        var destination = pathUtility.GetFullPath(path);
        // If the full path has no directory part, the platform's current directory is used
        // instead.
        var directory = pathUtility.GetDirectoryName(destination)
            ?? RuntimeServices.GetRequiredService<PlatformUtility>().CurrentDirectory;
        files.CreateDirectory(directory);
        var temporary = pathUtility.Combine(directory, $".{pathUtility.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            files.WriteAllText(temporary, serialize());
            files.MoveFile(temporary, destination, overwrite: true);
        }
        finally
        {
            // This removes the temporary file left behind when the write or the move fails. After
            // a successful move, the file no longer exists.
            if (files.FileExists(temporary)) files.DeleteFile(temporary);
        }
    }
}

/// <summary>Text-document serialization for a managed asset object.</summary>
internal sealed class ManagedAssetDocumentCodec : IManagedAssetDocumentCodec
{
    /// <summary>
    /// The path is resolved to a full path before reading. A null, empty or whitespace path throws
    /// before any file access.
    /// </summary>
    public BObject Load(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return ManagedAssetSerialization.DeserializeObject(
            RuntimeServices.GetRequiredService<FileUtility>().ReadAllText(
                RuntimeServices.GetRequiredService<PathUtility>().GetFullPath(path)));
    }

    public void Save(BObject asset, string path)
    {
        ArgumentNullException.ThrowIfNull(asset);
        // A destroyed asset is rejected before any directory or file is touched.
        ObjectDisposedException.ThrowIf(asset.isDestroyed, asset);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        DocumentFile.Write(path, () => ManagedAssetSerialization.Serialize(asset));
    }
}

/// <summary>Text-document serialization for prefab asset context.</summary>
internal sealed class PrefabDocumentCodec : IPrefabDocumentCodec
{
    private static FileUtility Files => RuntimeServices.GetRequiredService<FileUtility>();

    public PrefabAsset Load(string path)
    {
        // Document.Read gives this delegate a source path, and the delegate reads that file's text
        // before parsing it.
        var document = Document<PrefabAsset>.Read(path, source =>
            PrefabDocumentSnapshot.ParseAsset(Files.ReadAllText(source), source));
        return document.ToAsset();
    }

    public PrefabAsset Deserialize(string yaml, string sourcePath = "")
        => Document<PrefabAsset>.Parse(yaml,
            contents => PrefabDocumentSnapshot.ParseAsset(contents, sourcePath)).ToAsset();

    public string Serialize(PrefabAsset prefab)
        => Document<PrefabAsset>.FromAsset(prefab)
            .Serialize(PrefabDocumentSnapshot.SerializeAsset);

    /// <summary>
    /// The snapshot is taken directly from the live hierarchy, and a null assetId is passed through
    /// unchanged.
    /// </summary>
    public string Serialize(GameObject root, Guid? assetId = null) => PrefabDocumentSnapshot.Capture(root, assetId).ToYaml();

    public void Save(PrefabAsset prefab, string path)
        => Document<PrefabAsset>.FromAsset(prefab).Write(path,
            (asset, destination) => DocumentFile.Write(
                destination, () => PrefabDocumentSnapshot.SerializeAsset(asset)));

    public PrefabAsset Save(GameObject root, string path, Guid? assetId = null)
    {
        ArgumentNullException.ThrowIfNull(root);
        // The existing file is parsed only to recover its id and base reference. A missing file
        // leaves existing null.
        var existing = Files.FileExists(path)
            ? PrefabDocumentSnapshot.Parse(Files.ReadAllText(path))
            : (PrefabDocumentSnapshot?)null;
        // The id comes from the explicit assetId first, then from the existing file's id, then
        // from a new Guid. For example, with no assetId and an existing file whose id is X, the
        // asset keeps X.
        var snapshot = PrefabDocumentSnapshot.Capture(
            root,
            assetId ?? existing?.Id ?? Guid.NewGuid());

        // The stored reference is cloned so the parsed original is not changed. The source prefab
        // is then loaded and resolved, and its unmodified objects become the clone's baseline.
        // This throws if no IPrefabResolutionBackend default is registered.
        if (existing?.BaseReference is { } previousReference)
        {
            var reference = previousReference.Clone();
            var source = RuntimeServiceContributions.GetDefault<IPrefabResolutionBackend>()
                ?? throw new InvalidOperationException("No source prefab resolver is registered.");
            var unmodifiedInstance = PrefabDocumentSnapshot.Resolve(source.Load(reference.Asset));
            var baseline = PrefabDocumentSnapshot.Map(unmodifiedInstance, reference, false);
            reference.SetBaseline(baseline.Objects);
            snapshot.SetBase(reference);
        }

        var asset = snapshot.CreateAsset(path);
        Save(asset, path);
        // This is reached only after the write returns, so a failed save throws before the path is
        // invalidated.
        BAsset.Invalidate(path);
        return asset;
    }

    public Guid? ReadAssetId(string path)
    {
        // A blank path, a missing file, an empty file, or an IO or data error yields null. Other
        // exceptions still propagate.
        if (string.IsNullOrWhiteSpace(path) || !Files.FileExists(path)) return null;
        try
        {
            // The whole document is parsed even though only its id is returned.
            return PrefabDocumentSnapshot.Parse(Files.ReadAllText(path)).Id;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or ArgumentException)
        {
            return null;
        }
    }
}

/// <summary>Text-document serialization for scene asset context.</summary>
internal sealed class SceneDocumentCodec : ISceneDocumentCodec
{
    private static FileUtility Files => RuntimeServices.GetRequiredService<FileUtility>();

    public Scene Load(string path, IServiceProvider? services = null)
    {
        // The services argument may be null and is passed to the parser as is.
        var document = Document<Scene>.Read(path, source =>
            SceneAssetDocuments.Parse(Files.ReadAllText(source), services));
        return document.ToAsset();
    }

    public Scene Deserialize(string yaml, IServiceProvider? services = null)
        => Document<Scene>.Parse(yaml, contents => SceneAssetDocuments.Parse(contents, services))
            .ToAsset();

    public string Serialize(Scene scene) => Document<Scene>.FromAsset(scene).Serialize(SceneAssetDocuments.Serialize);

    /// <summary>
    /// Like the prefab path, this reaches the disk only through DocumentFile.Write's
    /// temporary-file-then-move sequence.
    /// </summary>
    public void Save(Scene scene, string path)
        => Document<Scene>.FromAsset(scene).Write(path,
            (asset, destination) => DocumentFile.Write(destination, () => SceneAssetDocuments.Serialize(asset)));
}
