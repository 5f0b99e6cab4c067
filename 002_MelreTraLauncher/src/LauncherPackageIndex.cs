/*
 * Keeps an in-memory index of every package.yaml under a packages root, rebuilt on construction,
 * on Refresh, and 400 ms after the last relevant change reported by a file system watcher. A
 * successful rebuild replaces the release list, issues a new revision string and clears the
 * per-engine-version caches. A failed rebuild records an error message that later reads rethrow.
 * GetSnapshot filters releases by engine compatibility and caches the result per version, and
 * GetPackages builds and caches a view from that snapshot. All state is guarded by one lock, and
 * Changed fires outside it after each rebuild that runs.
 */
using MelreTra.Editor.Documents;
using MelreTra.ProjectSystem;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace MelreTra.Launcher;

internal sealed class LauncherPackageIndex : IDisposable
{
    private readonly string _root;
    private readonly FileSystemWatcher _watcher;
    private readonly System.Threading.Timer _timer;
    private readonly object _gate = new();
    /// <summary>
    /// Snapshots keyed by engine version; cleared on every successful rebuild, so a cached snapshot
    /// always carries the current _revision.
    /// </summary>
    private readonly Dictionary<string, PackageCatalogSnapshot> _versions =
        new(StringComparer.Ordinal);
    private readonly Dictionary<string, IReadOnlyList<LauncherPackageInfo>> _views =
        new(StringComparer.Ordinal);
    private BPackageDefinition[] _releases = [];
    /// <summary>
    /// Empty until the first successful rebuild; each rebuild sets a fresh GUID string, so any
    /// rescan counts as a new revision even if no file changed.
    /// </summary>
    private string _revision = string.Empty;
    /// <summary>
    /// Set when the last rebuild threw; until a later rebuild succeeds, every read throws
    /// InvalidDataException with this text.
    /// </summary>
    private string? _error;
    private bool _disposed;

    internal event Action? Changed;
    /// <summary>
    /// Counts rebuild attempts, failed ones included.
    /// </summary>
    internal int ScanCount { get; private set; }

    internal LauncherPackageIndex(string root)
    {
        // Normalized without a trailing separator so the relative-path checks in Relevant and
        // GetSnapshot compare consistently.
        _root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        // Created disarmed; Schedule arms it as a one-shot.
        _timer = new System.Threading.Timer(Rebuild, null, Timeout.Infinite, Timeout.Infinite);
        // Watches the root's parent, or the nearest existing ancestor, so creating or deleting the
        // root itself and the sibling BEgine tree are seen; it throws only if no ancestor exists.
        var watchRoot = Path.GetDirectoryName(_root) ?? _root;
        while (!Directory.Exists(watchRoot))
        {
            watchRoot = Path.GetDirectoryName(watchRoot) ??
                       throw new DirectoryNotFoundException(_root);
        }

        _watcher = new FileSystemWatcher(watchRoot)
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName |
                           NotifyFilters.LastWrite,
            InternalBufferSize = 32 * 1024
        };
        _watcher.Created += OnChange;
        _watcher.Changed += OnChange;
        _watcher.Deleted += OnChange;
        _watcher.Renamed += OnRename;
        // An overflow of the 32 KB buffer or another watcher failure may lose events, so it
        // triggers a full rescan.
        _watcher.Error += (_, _) => Schedule();
        _watcher.EnableRaisingEvents = true;
        // The first scan runs synchronously, so the index or _error is set before the constructor
        // returns.
        Rebuild(null);
    }

    internal void Refresh()
    {
        Rebuild(null);
    }

    internal IReadOnlyList<BPackageDefinition> GetDefinitions()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_error is not null)
            {
                throw new InvalidDataException(_error);
            }

            // Returns a copy so callers cannot alter the index's array.
            return _releases.ToArray();
        }
    }

    internal PackageCatalogSnapshot GetSnapshot(string engineVersion)
    {
        BPackageVersion.Validate(engineVersion);
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_error is not null)
            {
                throw new InvalidDataException(_error);
            }

            if (_versions.TryGetValue(engineVersion, out var cached))
            {
                return cached;
            }

            var compatible = _releases.Where(item =>
                BPackageCompatibility.SupportsEngine(item.Document, engineVersion))
                .ToArray();
            // Validation runs only on the releases compatible with this engine version.
            LauncherPackageValidation.ValidateCompatibleReleases(compatible);
            var bundled = LauncherBundledPackages.Load(_root, engineVersion);
            // A path that maps to "Packages/<relative>" and is managed by GitHubPackageManager is
            // External, otherwise the bundled list classifies it; e.g. root C:\X\Packages and
            // C:\X\Packages\foo\package.yaml give "Packages/foo/package.yaml".
            var snapshot = new PackageCatalogSnapshot
            {
                PackagesRoot = _root,
                EngineVersion = engineVersion,
                Revision = _revision,
                Packages = compatible.Select(item => new PackageCatalogEntry
                {
                    Path = item.Path,
                    Document = item.Document,
                    Distribution = GitHubPackageManager.IsManagedPath("Packages/" + Path.GetRelativePath(_root, item.Path).Replace('\\', '/'))
                        ? PackageDistributionKind.External : bundled.Classify(item)
                }).ToList()
            };
            _versions.Add(engineVersion, snapshot);
            return snapshot;
        }
    }

    internal IReadOnlyList<LauncherPackageInfo> GetPackages(string version)
    {
        lock (_gate)
        {
            // Re-enters the same reentrant lock and performs the disposed and error checks; views
            // are cached alongside snapshots and cleared with them.
            var snapshot = GetSnapshot(version);
            if (_views.TryGetValue(version, out var infos)) return infos;
            infos = LauncherPackageCatalog.BuildPackageInfos(
                snapshot.Packages.Select(item =>
                    new BPackageDefinition(item.Path, item.Document)),
                snapshot.Packages.ToDictionary(
                    item => item.Path,
                    item => item.Distribution,
                    StringComparer.OrdinalIgnoreCase));
            _views.Add(version, infos);
            return infos;
        }
    }

    /// <summary>
    /// Accepts two areas. The first is the BEgine directory beside the root, its direct "BEgine-*"
    /// children, and bundled-packages.json directly inside those; e.g.
    /// C:\X\BEgine\BEgine-1.2\bundled-packages.json matches. Because &amp;&amp; binds tighter than
    /// ||, "." alone suffices. The second is the root and anything under it with no segment that
    /// starts with "." or is named bin or obj.
    /// </summary>
    private bool Relevant(string path)
    {
        var buildRoot = Path.Combine(Path.GetDirectoryName(_root)!, "BEgine");
        var versionRelative = Path.GetRelativePath(buildRoot, path).Replace('\\', '/');
        var segments = versionRelative.Split('/');
        if (versionRelative == "." || segments[0].StartsWith("BEgine-", StringComparison.Ordinal) &&
            (segments.Length == 1 || (segments.Length == 2 && segments[1] == "bundled-packages.json"))) return true;
        var relative = Path.GetRelativePath(_root, path);
        return relative == "." ||
               (!Path.IsPathRooted(relative) && relative != ".." &&
                !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) &&
                !relative.Split('/', '\\').Any(IsIgnoredSegment));
    }

    private static bool IsIgnoredSegment(string segment) =>
        segment.StartsWith('.') || segment is "bin" or "obj";

    private void OnChange(object sender, FileSystemEventArgs args)
    {
        if (Relevant(args.FullPath)) Schedule();
    }

    private void OnRename(object sender, RenamedEventArgs args)
    {
        // Both names are checked so moving a file into or out of the watched area triggers a
        // rescan.
        if (Relevant(args.FullPath) || Relevant(args.OldFullPath)) Schedule();
    }

    private void Schedule()
    {
        lock (_gate)
        {
            if (_disposed) return;
            // Each event restarts the 400 ms countdown, so a burst of changes produces one rebuild
            // after the last of them.
            _ = _timer.Change(400, Timeout.Infinite);
        }
    }

    /// <summary>
    /// Also the timer callback; state is unused.
    /// </summary>
    private void Rebuild(object? state)
    {
        lock (_gate)
        {
            if (_disposed) return;
            try
            {
                ScanCount++;
                // A missing root yields an empty index rather than an error; sorting keeps release
                // order stable across scans.
                var documents = Directory.Exists(_root)
                    ? Directory.EnumerateFiles(_root, "package.yaml", SearchOption.AllDirectories)
                        .Where(Relevant).Order(StringComparer.OrdinalIgnoreCase)
                        .Select(path => new BPackageDefinition(
                            Path.GetFullPath(path),
                            PackageDefinitionLoader.Normalize(
                                YamlUtility.Load<PackageDefinitionDocument>(path),
                                path))).ToArray()
                    : [];
                // Fields change only after the whole scan succeeds; on failure the old releases
                // remain but _error blocks reads.
                _releases = documents;
                _revision = Guid.NewGuid().ToString("N");
                _versions.Clear();
                _views.Clear();
                _error = null;
            }
            catch (Exception exception)
            {
                _error = $"Could not index packages in '{_root}': {exception.Message}";
            }
        }

        Changed?.Invoke();
    }

    /// <summary>
    /// Runs under the lock so a concurrent Schedule or Rebuild sees _disposed; repeated calls
    /// return early.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _watcher.Dispose();
            _timer.Dispose();
            _versions.Clear();
            _views.Clear();
            _releases = [];
        }
    }
}
