using MelreTra.Platform;

namespace MelreTra;

/// <summary>
/// Loads resources by path inside resource folders: a registered resource provider answers first,
/// otherwise every folder of that name in the project. A path may leave out the file's extension.
/// </summary>
public static class ResourceLoader
{
    /// <summary>Engine objects from the resource folders, for scene reference restorers.</summary>
    internal static IResourceObjectProvider Objects { get; } = new ObjectProvider();

    /// <summary>Loads several resources together, each held by a handle until it is disposed.</summary>
    public static ResourceBatchRequest<T> LoadBatchAsync<T>(string[] paths, int maximumConcurrency = 4,
        Func<T, AsyncLoadContext, BValueTask>? prepare = null, BCancellationToken cancellationToken = default) where T : class
    {
        ArgumentNullException.ThrowIfNull(paths);
        return new ResourceBatchRequest<T>(paths, maximumConcurrency, prepare!, cancellationToken);
    }

    internal static T? Load<T>(string path, string folderName) where T : class => Load(path, typeof(T), folderName) as T;

    /// <summary>An asset, or, for byte[] and string, the raw or text content; null when there is none.</summary>
    internal static object? Load(string path, Type type, string folderName)
    {
        if (typeof(BAsset).IsAssignableFrom(type)) return LoadAsset(path, type, folderName);
        if (type != typeof(byte[]) && type != typeof(string)) return null;
        var bytes = RuntimeServices.GetService<IResourceProvider>() is { } provider && provider.TryLoad(path, folderName, out var content)
            ? content.Bytes
            : Resolve(path, folderName) is { } file ? RuntimeServices.FileSystem.ReadAllBytes(AssetReferencePath.Resolve(file)) : null;
        return bytes is null ? null : type == typeof(string) ? TextAsset.Decode(bytes) : bytes;
    }

    internal static BAsset? LoadAsset(string path, Type type, string folderName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (RuntimeServices.GetService<IResourceAssetProvider>() is { } assets && assets.TryLoadAsset(path, folderName, type, out var asset)) return asset;
        if (RuntimeServices.GetService<IResourceProvider>() is { } provider && provider.TryLoad(path, folderName, out var content))
            return RuntimeAssetDecoding.Decode(content.Bytes, content.Path, type);
        return Resolve(path, folderName) is { } file ? SourceAssetReferenceLoader.Load(file, type) : null;
    }

    /// <summary>Loads on a later frame, through an asynchronous provider when one is registered.</summary>
    internal static async BTask<object?> LoadAsync(string path, Type type, string folderName, AsyncLoadContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (RuntimeServices.GetService<IResourceProvider>() is IAsyncResourceProvider provider)
        {
            var result = await provider.LoadAsync(path, folderName, type, context);
            if (result.Handled) return result.Asset;
        }
        await BTask.Yield();
        context.cancellationToken.ThrowIfCancellationRequested();
        var value = Load(path, type, folderName);
        context.ReportProgress(1f);
        return value;
    }

    /// <summary>The reference of the first file in a folder of that name that matches the path, or null.</summary>
    internal static string? Resolve(string path, string folderName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var files = RuntimeServices.FileSystem;
        var paths = RuntimeServices.PathService;
        var root = AssetReferencePath.Resolve(".");
        if (!files.DirectoryExists(root)) return null;
        var relative = path.Replace('/', paths.DirectorySeparatorChar);
        foreach (var folder in files.EnumerateDirectories(root, folderName, SearchOption.AllDirectories).OrderBy(static folder => folder, StringComparer.Ordinal))
        {
            var candidate = paths.Combine(folder, relative);
            if (files.FileExists(candidate)) return AssetReferencePath.ToReference(candidate);
            var directory = paths.GetDirectoryName(candidate);
            if (!files.DirectoryExists(directory)) continue;
            var match = files.EnumerateFiles(directory, paths.GetFileName(candidate) + ".*")
                .Where(static file => !file.EndsWith(".meta", StringComparison.OrdinalIgnoreCase))
                .OrderBy(static file => file, StringComparer.Ordinal).FirstOrDefault();
            if (match is not null) return AssetReferencePath.ToReference(match);
        }
        return null;
    }

    private sealed class ObjectProvider : IResourceObjectProvider
    {
        public bool TryLoadObject(string path, string folderName, Type objectType, out BObject value)
        {
            value = Load(path, objectType, folderName) as BObject ?? null!;
            return value is not null;
        }
    }
}

/// <summary>Counts the handles held on each loaded resource; the last release unloads it from the cache.</summary>
internal static class ResourceLeaseRegistry
{
    private static readonly Dictionary<(string Folder, string Path), int> Leases = new();

    internal static ResourceHandle<T> AcquireLoaded<T>(string path, string folderName, T asset) where T : class
    {
        var key = (folderName, path);
        lock (Leases) Leases[key] = Leases.GetValueOrDefault(key) + 1;
        return new ResourceHandle<T>(asset, () => Release(key, asset));
    }

    private static void Release((string Folder, string Path) key, object asset)
    {
        lock (Leases)
        {
            if (--Leases[key] > 0) return;
            Leases.Remove(key);
        }
        if (asset is BObject loaded) BAssetReferenceLoader.Unload(loaded);
    }
}
