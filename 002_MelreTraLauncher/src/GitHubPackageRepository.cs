/*
 * Reads the package releases that a GitHub URL's Git directory defines and copies their files out
 * for installation. ReadAsync opens a temporary snapshot of the repository and checks each
 * package.yaml against its Git hash. It then parses each one and gathers the files under its
 * folder into a release. DownloadAsync reopens the repository at the release's commit through a
 * per-instance cache and checks that the file still matches what ReadAsync saw before copying it.
 * Disposing the repository, or the scope from BeginInstall, clears that cache and disposes the
 * snapshots it opened.
 */
using MelreTra.Editor.Documents;
using MelreTra.ProjectSystem;
using System.Collections.Concurrent;

namespace MelreTra.Launcher;

internal sealed class GitHubPackageRepository : IDisposable
{
    private readonly GitRepositoryClient _git;
    public GitHubPackageRepository(GitRepositoryClient? git = null) => _git = git ?? new();
    /// <summary>
    /// Lazy makes concurrent GetOrAdd calls for the same source and commit share one OpenAsync
    /// task.
    /// </summary>
    private readonly ConcurrentDictionary<(GitHubPackageSource Source, string Commit), Lazy<Task<GitRepositorySnapshot>>> _downloads = new();

    internal async Task<IReadOnlyList<GitHubPackageRelease>> ReadAsync(string url, IProgress<string> progress, CancellationToken token)
    {
        var address = GitHubPackageAddress.Parse(url);
        var source = address.Source;
        // This snapshot is disposed when ReadAsync returns, so downloads open their own snapshot
        // by commit.
        using var snapshot = await _git.OpenAsync(source.RepositoryUrl + ".git", source.Reference,
            source.Directory, progress, token, treePath: address.TreePath).ConfigureAwait(false);
        // The resolved reference and directory replace the ones parsed from the URL, so every
        // release records what was actually opened.
        source = source with { Reference = snapshot.Reference, Directory = snapshot.Directory };
        var files = snapshot.Files.Select(file => new GitHubPackageFile(file.Path, file.Sha, file.Size)).ToArray();
        var prefix = source.Directory.Length == 0 ? "" : source.Directory + "/";
        var releases = new List<GitHubPackageRelease>();
        var identities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        progress.Report("Reading GitHub package list");
        // Matches a package.yaml at the snapshot root or in any subfolder.
        foreach (var definition in files.Where(file => file.Path == "package.yaml" || file.Path.EndsWith("/package.yaml", StringComparison.Ordinal)))
        {
            token.ThrowIfCancellationRequested();
            if (!definition.Path.StartsWith(prefix, StringComparison.Ordinal))
                throw new InvalidDataException("Package definition is outside the selected Git directory.");
            if (definition.Size > 2L * 1024 * 1024) throw new InvalidDataException("Package definition is too large.");
            var path = LauncherUpdateService.ResolvePath(snapshot.Root, definition.Path);
            // The hash computed from the file on disk must equal the Sha the snapshot listed for
            // it.
            var actualHash = await LauncherUpdateService.HashFileAsync(path, token).ConfigureAwait(false);
            if (!definition.Sha.Equals(actualHash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Git file verification failed: " + definition.Path);
            var document = PackageDefinitionLoader.Normalize(
                YamlUtility.Deserialize<PackageDefinitionDocument>(
                    await File.ReadAllTextAsync(path, System.Text.Encoding.UTF8, token).ConfigureAwait(false)),
                definition.Path);
            // For example, "packages/tool/package.yaml" gives root "packages/tool", and a
            // top-level package.yaml gives "", which owns every file.
            var root = definition.Path == "package.yaml" ? "" : definition.Path[..^"/package.yaml".Length];
            var ownedPrefix = root.Length == 0 ? "" : root + "/";
            var owned = files.Where(file => file.Path.StartsWith(ownedPrefix, StringComparison.Ordinal)).ToArray();
            // Any other package.yaml under this root fails the whole read, including every
            // subfolder package when a top-level one exists.
            if (owned.Any(file => file != definition && file.Path.EndsWith("/package.yaml", StringComparison.Ordinal)))
                throw new InvalidDataException("Nested package definitions are not supported: " + definition.Path);
            // The reserved file name is matched only directly in the package root, ignoring case.
            if (owned.Any(file => file.Path[ownedPrefix.Length..].Equals(".melretra-github.json",
                StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidDataException("Package contains reserved installation metadata: " + root);
            }
            if (owned.Any(file => file.Size > 512L * 1024 * 1024))
                throw new InvalidDataException("Unsupported package file size.");
            // Id and version are joined with a newline and compared ignoring case, so two
            // definitions with the same pair fail.
            var identity = document.Id + "\n" + document.PackageVersion;
            if (!identities.Add(identity)) throw new InvalidDataException("Duplicate package ID and version in Git source.");
            releases.Add(new(source, snapshot.Commit, root, document, owned));
        }
        if (releases.Count == 0) throw new InvalidDataException("No package.yaml was found in the selected GitHub directory.");
        // Releases are sorted by display name, then by newest package version first.
        return releases.OrderBy(item => item.Document.DisplayName)
            .ThenByDescending(item => item.Document.PackageVersion, BPackageVersion.Comparer).ToArray();
    }

    internal async Task DownloadAsync(GitHubPackageRelease release, GitHubPackageFile file, string destination,
        IProgress<string> progress, CancellationToken token, IProgress<long>? bytesProgress = null)
    {
        // The first call for a key opens the snapshot with its own progress and token. Later calls
        // with that key share the resulting task.
        var cached = _downloads.GetOrAdd(
            (release.Source, release.Commit), key => new(() => _git.OpenAsync(
                key.Source.RepositoryUrl + ".git", key.Commit, key.Source.Directory, progress, token)));
        var snapshot = await cached.Value.ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        // The snapshot's commit and the file's path, Sha and size must all match the release read
        // earlier.
        if (snapshot.Commit != release.Commit || !snapshot.Files.Any(value => value.Path == file.Path &&
            value.Sha == file.Sha && value.Size == file.Size)) throw new InvalidDataException("Git package snapshot changed after the preview.");
        LauncherUpdateService.EnsureNoReparsePoints(snapshot.Root, file.Path);
        using var input = File.OpenRead(LauncherUpdateService.ResolvePath(snapshot.Root, file.Path));
        using var output = File.Create(destination);
        var buffer = new byte[81920];
        long copied = 0;
        int count;
        while ((count = await input.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, count), token).ConfigureAwait(false);
            copied += count;
            bytesProgress?.Report(copied);
        }
        // A copy whose byte count differs from the recorded size throws after the destination file
        // is written.
        if (copied != file.Size) throw new InvalidDataException("Git package file size changed: " + file.Path);
    }

    /// <summary>
    /// Disposing the returned scope disposes this whole repository, releasing every cached
    /// snapshot.
    /// </summary>
    internal IDisposable BeginInstall() => new InstallScope(this);

    private sealed class InstallScope(GitHubPackageRepository owner) : IDisposable
    {
        public void Dispose() => owner.Dispose();
    }

    /// <summary>
    /// Every cached entry is removed. Only snapshots whose open finished successfully are disposed.
    /// Their IOExceptions are collected so that all entries are tried before one exception is
    /// thrown.
    /// </summary>
    public void Dispose()
    {
        var failures = new List<Exception>();
        foreach (var key in _downloads.Keys.ToArray())
        {
            if (!_downloads.TryRemove(key, out var lazy)) continue;
            if (!lazy.IsValueCreated || !lazy.Value.IsCompletedSuccessfully) continue;
            try { lazy.Value.Result.Dispose(); }
            catch (IOException error) { failures.Add(error); }
        }
        if (failures.Count > 0)
        {
            throw new IOException("Unable to clean Git temporary files.", new AggregateException(failures));
        }
    }
}
