using System.Diagnostics.CodeAnalysis;
using System.Text;
using MelreTra.Platform;
using MelreTra.Serialization;

namespace MelreTra;

/// <summary>A weakly held loaded asset; a destroyed or collected asset counts as absent.</summary>
internal sealed class AssetCacheEntry
{
    private WeakReference<BAsset>? _target;

    internal BAsset? GetOrLoad<TState>(TState state, Func<TState, BAsset?> load)
    {
        if (TryGetTarget(out var cached)) return cached;
        var loaded = load(state);
        _target = loaded is null ? null : new WeakReference<BAsset>(loaded);
        return loaded;
    }

    internal bool TryGetTarget([NotNullWhen(true)] out BAsset? target)
    {
        target = null;
        return _target is not null && _target.TryGetTarget(out target) && !target.isDestroyed;
    }
}

/// <summary>One generated member of an owner asset, as its metadata lists it.</summary>
public sealed class AssetReferenceSubAsset
{
    public long LocalIdentifier { get; set; }
    public string Guid { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string AssetType { get; set; } = string.Empty;
}

/// <summary>
/// Asset references are paths relative to the project root (<see cref="Application.dataPath"/>,
/// or the current directory when it is unset), with forward slashes.
/// </summary>
internal static class AssetReferencePath
{
    private static PathUtility Paths => RuntimeServices.PathService;
    private static string Root => string.IsNullOrEmpty(Application.dataPath) ? RuntimeServices.PlatformService.CurrentDirectory : Application.dataPath;

    /// <summary>The full file path of a reference; a rooted path stays as it is.</summary>
    internal static string Resolve(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return Paths.GetFullPath(Paths.IsPathRooted(path) ? path : Paths.Combine(Root, path.Replace('/', Paths.DirectorySeparatorChar)));
    }

    /// <summary>The reference of a path; a file outside the project keeps its full path.</summary>
    internal static string ToReference(string path)
    {
        var full = Resolve(path);
        var relative = Paths.GetRelativePath(Root, full);
        return (relative.StartsWith("..", StringComparison.Ordinal) || Paths.IsPathRooted(relative) ? full : relative).Replace('\\', '/');
    }
}

/// <summary>An asset read from, or written to, a document file: binds its address, source and GUID.</summary>
internal sealed class Document<T> where T : BAsset
{
    private readonly T _asset;
    private Document(T asset) => _asset = asset;

    internal static Document<T> Read(string path, Func<string, T> load)
    {
        var fullPath = AssetReferencePath.Resolve(path);
        var asset = load(fullPath);
        SourceAssetReferenceLoader.BindFile(asset, fullPath, typeof(T).Name);
        return new(asset);
    }

    internal static Document<T> Parse(string text, Func<string, T> parse) => new(parse(text));

    internal static Document<T> FromAsset(T asset)
    {
        ArgumentNullException.ThrowIfNull(asset);
        asset.ThrowIfDestroyed();
        return new(asset);
    }

    internal T ToAsset() => _asset;

    internal string Serialize(Func<T, string> serialize)
    {
        _asset.EnsureAssetCanBeSaved();
        return serialize(_asset);
    }

    internal void Write(string path, Action<T, string> write)
    {
        _asset.EnsureAssetCanBeSaved();
        var fullPath = AssetReferencePath.Resolve(path);
        write(_asset, fullPath);
        SourceAssetReferenceLoader.BindFile(_asset, fullPath, typeof(T).Name);
    }
}

/// <summary>
/// Loads assets from the project's source files: by path, or by the GUID a "file.meta" sidecar
/// (an <see cref="AssetReferenceMetadata"/> document) gives it. Loaded assets are cached weakly.
/// </summary>
internal static class SourceAssetReferenceLoader
{
    private static readonly Dictionary<(string Path, Type Type), AssetCacheEntry> Cache = new();
    private static Dictionary<Guid, string>? _guidPaths;

    internal static long Generation { get; private set; }

    private static FileUtility Files => RuntimeServices.FileSystem;

    /// <summary>The asset of a file, or null when the file does not exist.</summary>
    internal static BAsset Load(string path, Type type)
    {
        var fullPath = AssetReferencePath.Resolve(path);
        if (!Files.FileExists(fullPath)) return null!;
        var key = (BAssetReferenceLoader.CanonicalPath(fullPath), type);
        if (!Cache.TryGetValue(key, out var entry)) Cache.Add(key, entry = new AssetCacheEntry());
        return entry.GetOrLoad((fullPath, type), static state =>
        {
            var asset = RuntimeAssetDecoding.Decode(Files.ReadAllBytes(state.fullPath), state.fullPath, state.type);
            BindFile(asset, state.fullPath, state.type.Name);
            return asset;
        })!;
    }

    internal static bool CanPrepareAsync(Type type) => false;

    internal static BTask<BAsset> LoadPreparedAsync(string path, Type type, AsyncLoadContext context) => BTask.FromResult(Load(path, type));

    internal static BAsset LoadByGuid(string guid, Type type)
        => Guid.TryParse(guid, out var id) && ResolveGuidPath(id) is { } path ? Load(path, type) : null!;

    /// <summary>No importer of this runtime generates sub-assets, so there is none to load.</summary>
    internal static BAsset LoadSubAsset(string path, long localIdentifier, Type type) => null!;

    internal static void Invalidate(string path)
    {
        var canonical = BAssetReferenceLoader.CanonicalPath(AssetReferencePath.Resolve(path));
        foreach (var key in Cache.Keys.Where(key => key.Path == canonical).ToArray()) Cache.Remove(key);
        _guidPaths = null;
        Generation++;
    }

    internal static void Unload(BObject target)
    {
        foreach (var entry in Cache.ToArray())
            if (!entry.Value.TryGetTarget(out var loaded) || ReferenceEquals(loaded, target)) Cache.Remove(entry.Key);
    }

    internal static void PruneMissingFiles()
    {
        foreach (var key in Cache.Keys.Where(key => !Files.FileExists(key.Path)).ToArray()) Cache.Remove(key);
        _guidPaths = null;
    }

    internal static void Clear()
    {
        Cache.Clear();
        _guidPaths = null;
        Generation++;
    }

    /// <summary>The reference of the file whose metadata carries the GUID, found among the project's .meta files.</summary>
    internal static string? ResolveGuidPath(Guid guid)
    {
        if (_guidPaths is null)
        {
            var root = AssetReferencePath.Resolve(".");
            var index = new Dictionary<Guid, string>();
            if (Files.DirectoryExists(root))
                foreach (var meta in Files.EnumerateFiles(root, "*.meta", SearchOption.AllDirectories))
                {
                    var asset = meta[..^".meta".Length];
                    if (TryReadMeta(asset, out var metadata) && Guid.TryParse(metadata.Guid, out var id)) index[id] = AssetReferencePath.ToReference(asset);
                }
            _guidPaths = index;
        }
        return _guidPaths.GetValueOrDefault(guid);
    }

    internal static Guid ResolveIdentity(string path, Type type)
        => TryReadMeta(AssetReferencePath.Resolve(path), out var metadata) && Guid.TryParse(metadata.Guid, out var id) ? id : Guid.Empty;

    /// <summary>Reads the ".meta" sidecar of an asset file; false when it is missing or unreadable.</summary>
    internal static bool TryReadMeta(string path, out AssetReferenceMetadata metadata)
    {
        metadata = new();
        var metaPath = AssetReferencePath.Resolve(path) + ".meta";
        if (!Files.FileExists(metaPath)) return false;
        try
        {
            metadata = YamlUtility.Load<AssetReferenceMetadata>(metaPath);
            return true;
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    internal static AssetReferenceMetadata ReadSubAssetMeta(string metadataPath)
        => Files.FileExists(AssetReferencePath.Resolve(metadataPath)) ? YamlUtility.Load<AssetReferenceMetadata>(AssetReferencePath.Resolve(metadataPath)) : null!;

    /// <summary>Gives a loaded or saved asset its reference, source file and the GUID of its metadata.</summary>
    internal static void BindFile(BAsset asset, string fullPath, string assetType)
    {
        var id = TryReadMeta(fullPath, out var metadata) && Guid.TryParse(metadata.Guid, out var guid) ? guid : Guid.Empty;
        var reference = AssetReferencePath.ToReference(fullPath);
        asset.BindAssetFile(reference, fullPath, string.Empty, id, assetType);
        if (asset is Scene scene) scene.path = reference;
    }
}

/// <summary>
/// The asset decoders this runtime has: the registered resource codecs, and file loading for
/// every concrete asset type through <see cref="RuntimeAssetDecoding"/>.
/// </summary>
internal static class RuntimeAssetCodecRegistry
{
    internal static bool HasDecoder(Type assetType) => RuntimeResourceCodecs.Find(assetType) is not null;
    internal static bool HasPreparedDecoder(Type assetType) => HasDecoder(assetType);
    internal static bool HasFileLoader(Type assetType) => typeof(BAsset).IsAssignableFrom(assetType) && !assetType.IsAbstract;

    internal static BAsset LoadFile(string path, Type assetType)
    {
        var fullPath = AssetReferencePath.Resolve(path);
        return RuntimeServices.FileSystem.FileExists(fullPath)
            ? RuntimeAssetDecoding.Decode(RuntimeServices.FileSystem.ReadAllBytes(fullPath), fullPath, assetType)
            : null!;
    }

    internal static bool TryDecode(ReadOnlyMemory<byte> bytes, string sourcePath, Type assetType, out BAsset asset)
    {
        var metadata = new RuntimeResourceMetadata(sourcePath, string.Empty, string.Empty, Guid.Empty, Guid.Empty, 0, assetType.Name, string.Empty,
            new Dictionary<string, string>());
        asset = RuntimeResourceCodecs.Find(assetType) is { } codec && codec.CanDecode(metadata) ? codec.Decode(bytes, metadata) as BAsset : null!;
        return asset is not null;
    }

    /// <summary>Decodes on a later frame; the commit gate, when given, decides when the asset is made.</summary>
    internal static async BTask<BAsset> DecodeAsync(ReadOnlyMemory<byte> bytes, string sourcePath, Type assetType, AsyncLoadContext context,
        Func<Func<BAsset>, BAsset>? commitGate)
    {
        await BTask.Yield();
        context.cancellationToken.ThrowIfCancellationRequested();
        BAsset Decode() => TryDecode(bytes, sourcePath, assetType, out var asset)
            ? asset
            : throw new InvalidDataException($"No registered decoder accepts '{sourcePath}' as {assetType.Name}.");
        var result = commitGate is null ? Decode() : commitGate(Decode);
        context.ReportProgress(1f);
        return result;
    }

    internal static void UnregisterAssembly(System.Reflection.Assembly assembly) => RuntimeResourceCodecs.UnregisterAssembly(assembly);
}

/// <summary>A text file as an asset.</summary>
public sealed class TextAsset : BAsset
{
    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    public TextAsset(string text, string sourcePath = "")
    {
        this.text = text ?? throw new ArgumentNullException(nameof(text));
        this.sourcePath = sourcePath ?? string.Empty;
        name = Path.GetFileNameWithoutExtension(this.sourcePath);
    }

    public string text { get; }
    public byte[] bytes => Utf8.GetBytes(text);

    /// <summary>UTF-8 text without its byte order mark; invalid bytes throw.</summary>
    internal static string Decode(ReadOnlySpan<byte> bytes)
        => Utf8.GetString(bytes.StartsWith((ReadOnlySpan<byte>)[0xEF, 0xBB, 0xBF]) ? bytes[3..] : bytes);

    internal static string Decode(byte[] bytes) => Decode(bytes.AsSpan());
}
