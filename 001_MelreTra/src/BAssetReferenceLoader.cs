/*
 * Resolves asset references given as paths, guid strings or sub-asset markers. When a default
 * IAssetReferenceResolver is registered, loads, metadata reads and identity lookups go to it.
 * Otherwise, relative paths try the "Resources" loader first, and types with a file loader are
 * read through RuntimeAssetCodecRegistry and cached per canonical path and type. Generation
 * combines a local counter, the contribution version and the resolver's generation. Invalidate,
 * Clear and assembly cleanup change it, so callers can tell when earlier results may be stale.
 */
namespace MelreTra;

internal static class BAssetReferenceLoader
{
    /// <summary>
    /// Keyed by canonical path plus requested type, so one file can hold a separate entry for each
    /// type it is loaded as.
    /// </summary>
    private static readonly Dictionary<(string Path, Type Type), AssetCacheEntry> FileCache = new();
    private static long _generation;
    static BAssetReferenceLoader()
    {
        // Assembly cleanup empties the file cache and bumps _generation, so no entry outlives the
        // assemblies it was loaded with.
        RuntimeAssemblyCleanup.Register(_ => ClearFileCache());
    }
    private static MelreTra.Platform.PathUtility Paths => RuntimeServices.PathService;
    private static MelreTra.Platform.PlatformUtility Platform => RuntimeServices.PlatformService;
    private static IAssetReferenceResolver Resolver => MelreTra.DependencyInjection.RuntimeServiceContributions.GetDefault<IAssetReferenceResolver>();
    /// <summary>
    /// A change in any of the three parts changes the sum; for example, Invalidate raising
    /// _generation from 3 to 4, with the others unchanged, raises Generation by one.
    /// </summary>
    internal static long Generation => _generation + MelreTra.DependencyInjection.RuntimeServiceContributions.Version + (Resolver?.Generation ?? 0);
    internal static BAsset Load(string path, Type type)
    {
        ArgumentNullException.ThrowIfNull(type);
        var customResolver = Resolver;
        if (customResolver is not null)
            return customResolver.Load(path, type);
        // Only relative paths are tried as Resources assets; rooted paths skip straight to the
        // file-loader check.
        if (!Paths.IsPathRooted(path) && ResourceLoader.LoadAsset(path, type, "Resources") is { } relativeResource)
            return relativeResource;
        // Types with no registered file loader are served only from Resources and never enter
        // FileCache.
        if (!RuntimeAssetCodecRegistry.HasFileLoader(type))
            return ResourceLoader.LoadAsset(path, type, "Resources");
        // Canonicalizing lets different spellings of the same file share one entry.
        var key = (CanonicalPath(path), type);
        if (!FileCache.TryGetValue(key, out var entry))
            FileCache.Add(key, entry = new AssetCacheEntry());
        try
        {
            // The codec receives the path as given, not the canonical key.
            var value = entry.GetOrLoad((Target: path, Type: type), state => RuntimeAssetCodecRegistry.LoadFile(state.Target, state.Type));
            // A null result is not kept, so the next call for this key tries the load again.
            if (value is null)
                FileCache.Remove(key);
            return value;
        }
        catch
        {
            // Dropping the entry before rethrowing means a later call starts a fresh load.
            FileCache.Remove(key);
            throw;
        }
    }
    internal static bool CanPrepareAsync(Type type) => Resolver?.CanPrepareAsync(type) == true;
    internal static BTask<BAsset?> LoadPreparedAsync(string path, Type type, AsyncLoadContext context)
    {
        return Resolver is { } resolver ? resolver.LoadPreparedAsync(path, type, context) : BTask<BAsset?>.FromResult(null);
    }
    internal static BAsset LoadByGuid(string guid, Type type) => Resolver is { } resolver ? resolver.LoadByGuid(guid, type) : ResourceLoader.LoadAsset("guid:" + guid, type, "Resources");
    /// <summary>
    /// Non-asset types go to the object codec. Otherwise a "guid:" prefix (any case) passes the
    /// text after its five characters as the guid, and a null result falls back to Load with the
    /// full prefixed path.
    /// </summary>
    internal static BObject? LoadObjectReference(string path, Type type) => !typeof(BAsset).IsAssignableFrom(type) ? RuntimeObjectCodecs.Find(type)?.ReadReference(path, null)
        : path.StartsWith("guid:", StringComparison.OrdinalIgnoreCase) ? LoadByGuid(path[5..], type) ?? Load(path, type) : Load(path, type);
    internal static BAsset? LoadSubAsset(string path, long id, Type type) => Resolver?.LoadSubAsset(path, id, type);
    internal static void Invalidate(string path)
    {
        var canonical = CanonicalPath(path);
        // Iterating a snapshot lets entries be removed inside the loop.
        foreach (var key in FileCache.ToArray())
            if (key.Key.Path == canonical)
                FileCache.Remove(key.Key);
        // The generation is bumped even when no cache entry matched.
        _generation++;
        Resolver?.Invalidate(path);
    }
    internal static void Unload(BObject target)
    {
        foreach (var entry in FileCache.ToArray())
            if (!entry.Value.TryGetTarget(out var loaded) || ReferenceEquals(loaded, target))
                FileCache.Remove(entry.Key);
        Resolver?.Unload(target);
    }
    internal static void PruneMissingFiles()
    {
        // The scan stops at the first dead entry; one full pass then removes every dead entry.
        foreach (var entry in FileCache.Values)
            if (!entry.TryGetTarget(out _))
            {
                RemoveDeadFileEntries();
                break;
            }
        Resolver?.PruneMissingFiles();
    }
    private static void RemoveDeadFileEntries()
    {
        foreach (var key in FileCache.ToArray())
            if (!key.Value.TryGetTarget(out _))
                FileCache.Remove(key.Key);
    }
    internal static void Clear()
    {
        ClearFileCache();
        Resolver?.Clear();
        RuntimeObjectCodecs.ClearReferences();
    }
    private static void ClearFileCache()
    {
        FileCache.Clear();
        _generation++;
    }
    internal static string? ResolveGuidPath(Guid guid) => Resolver?.ResolveGuidPath(guid);
    internal static Guid ResolveIdentity(string path, Type type) => Resolver?.ResolveIdentity(path, type) ?? Guid.Empty;
    internal static Type? ResolveType(string name) => RuntimeTypeCache.ResolveSerializedType(name);
    internal static bool TryGetTarget<TKey,TAsset>(IReadOnlyDictionary<TKey,WeakReference<TAsset>> cache,TKey key,out TAsset? asset) where TAsset:BObject
    {
        // A destroyed asset counts as missing; on any miss, asset is reset to null.
        if(cache.TryGetValue(key,out var weak)&&weak.TryGetTarget(out asset)&&!asset.isDestroyed)return true;
        asset=null;
        return false;
    }
    internal static bool TryParseSubAssetReference(string reference, out string path, out long localIdentifier)
    {
        // The last marker wins, and marker > 0 requires a non-empty path before it.
        // NumberStyles.None accepts digits only, and zero is rejected. "a.prefab#subasset=42"
        // gives ("a.prefab", 42); "x#subasset=-1" fails and returns the whole reference with id 0.
        var marker = reference.LastIndexOf("#subasset=", StringComparison.OrdinalIgnoreCase);
        if (marker > 0
            && long.TryParse(reference.AsSpan(marker + "#subasset=".Length),
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out localIdentifier)
            && localIdentifier > 0)
        {
            path = reference[..marker];
            return true;
        }
        path = reference;
        localIdentifier = 0;
        return false;
    }
    internal static string CanonicalPath(string path)
    {
        var raw = Paths.GetFullPath(path).Replace('\\', '/');
        // Upper-casing on Windows makes cache matching case-insensitive there.
        return Platform.IsWindows ? raw.ToUpperInvariant() : raw;
    }
    internal static bool TryReadMeta(string path, out AssetReferenceMetadata meta)
    {
        if (Resolver is { } resolver)
            return resolver.TryReadMetadata(path, out meta);
        // Without a resolver, callers get a default metadata instance and false.
        meta = new();
        return false;
    }
    internal static AssetReferenceMetadata? ReadSubAssetMeta(string path) => Resolver?.ReadSubAssetMetadata(path);
}
