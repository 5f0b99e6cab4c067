/*
 * Compares installed package revisions with a remote release list, resolves the non-optional
 * dependencies of requested releases, and appends failed package operations to a log. Compare
 * matches revisions by case-insensitive id and exact version, then checks file sets by relative
 * path, size and hash. ResolveAsync works in passes: each pass walks dependencies from the
 * requested roots through the choices kept from earlier passes, then picks the highest matching
 * version for each required id. Requested releases are preferred, then installed packages, then a
 * Git source that is read once per URL. Resolution ends when a pass changes no choice.
 */
using MelreTra.ProjectSystem;

namespace MelreTra.Launcher;

/// <summary>Immutable package history compared with a repository snapshot without network I/O.</summary>
/// <param name="Added">Remote revisions that are not installed locally.</param>
/// <param name="Modified">Remote revisions whose immutable file set changed locally.</param>
/// <param name="Retained">Installed revisions absent from the given remote snapshot.</param>
internal sealed record GitHubPackageChanges(
    IReadOnlyList<string> Added,
    IReadOnlyList<string> Modified,
    IReadOnlyList<string> Retained)
{
    /// <summary>Compares installed versions and immutable file identities only.</summary>
    internal static GitHubPackageChanges Compare(
        IReadOnlyList<InstalledGitHubPackage> installed,
        IReadOnlyList<GitHubPackageRelease> remote)
    {
        var added = new List<string>();
        var modified = new List<string>();
        foreach (var release in remote)
        {
            // SingleOrDefault throws if two installed packages share an id (ignoring case) and a
            // version, so duplicate receipts fail instead of being merged.
            var local = installed.SingleOrDefault(package =>
                package.Receipt.Id.Equals(release.Document.Id, StringComparison.OrdinalIgnoreCase) &&
                package.Receipt.PackageVersion == release.Document.PackageVersion);
            if (local is null) added.Add(release.Document.PackageVersion);
            else if (!SameFiles(local.Receipt, release)) modified.Add(release.Document.PackageVersion);
        }

        // Retained uses the same id and version match in reverse, so an installed revision counts
        // as retained only when no remote release matches it.
        var retained = installed
            .Where(package => !remote.Any(release =>
                release.Document.Id.Equals(package.Receipt.Id, StringComparison.OrdinalIgnoreCase) &&
                release.Document.PackageVersion == package.Receipt.PackageVersion))
            .Select(package => package.Receipt.PackageVersion)
            .ToArray();

        // The lists hold bare versions without ids, so Sort's Distinct merges equal versions that
        // come from different packages.
        return new(Sort(added), Sort(modified), Sort(retained));
    }

    /// <summary>
    /// Retained revisions are not counted, so a package that exists only locally never reports an
    /// update.
    /// </summary>
    internal bool HasUpdates => Added.Count > 0 || Modified.Count > 0;

    private static string[] Sort(IEnumerable<string> versions) => versions
        .Distinct()
        .OrderDescending(BPackageVersion.Comparer)
        .ToArray();

    private static bool SameFiles(GitHubPackageReceipt local, GitHubPackageRelease remote)
    {
        // A count mismatch means the file sets differ without any path matching, and it also
        // ensures that matching every remote file covers the local set.
        if (local.Files.Count != remote.Files.Count) return false;
        // An empty directory means paths sit at the package root, so no prefix is stripped. For
        // example, local "pkg/a.cs" under "pkg" and remote "a.cs" under "" both reduce to "a.cs".
        var localPrefix = local.PackageDirectory.Length == 0 ? "" : local.PackageDirectory + "/";
        var remotePrefix = remote.Directory.Length == 0 ? "" : remote.Directory + "/";
        // Local files outside the prefix are dropped, and ToDictionary throws if two of them
        // reduce to the same relative path.
        var files = local.Files
            .Where(file => file.Path.StartsWith(localPrefix, StringComparison.Ordinal))
            .ToDictionary(file => file.Path[localPrefix.Length..], StringComparer.Ordinal);
        // The hash comparison ignores case, so hex digests that differ only in letter case still
        // count as the same file.
        return remote.Files.All(file => file.Path.StartsWith(remotePrefix, StringComparison.Ordinal) &&
            files.TryGetValue(file.Path[remotePrefix.Length..], out var local) &&
            local.Size == file.Size && local.Sha.Equals(file.Sha, StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>Resolves dependencies by package id and SemVer, not expensive source-mode combinations.</summary>
internal static class GitHubPackageDependencies
{
    /// <summary>Iteratively owns the complete dependency graph until no new local or Git candidate is added.</summary>
    internal static async Task<IReadOnlyList<GitHubPackageRelease>> ResolveAsync(
        IReadOnlyList<GitHubPackageRelease> requested,
        IEnumerable<BPackageDefinition> installed,
        GitHubPackageRepository repository,
        string engineVersion,
        IProgress<string> progress,
        CancellationToken token,
        IDictionary<string, IReadOnlyList<GitHubPackageRelease>>? snapshots = null)
    {
        // Roots keep their release. Installed candidates carry a null release, so they can satisfy
        // dependencies but are never returned.
        var roots = requested.Select(release => new Candidate(release.Document, release)).ToArray();
        var local = installed.Where(package => BPackageCompatibility.SupportsEngine(package.Document, engineVersion))
            .Select(package => new Candidate(package.Document, null)).ToArray();
        // Choices and sources persist across passes. The source cache means each Git URL is read
        // at most once per call.
        var choices = new Dictionary<string, Candidate>(StringComparer.OrdinalIgnoreCase);
        var sources = new Dictionary<string, Candidate[]>(StringComparer.Ordinal);

        // Each pass can only discover dependencies of packages chosen in earlier passes, so
        // convergence may take several passes. The cap of 512 stops cycles between choices.
        for (var pass = 0; pass < 512; pass++)
        {
            token.ThrowIfCancellationRequested();
            var required = new Dictionary<string, List<Requirement>>(StringComparer.OrdinalIgnoreCase);
            var visited = new HashSet<Editor.Documents.PackageDefinitionDocument>();
            var work = new Queue<Candidate>(roots);
            while (work.TryDequeue(out var candidate))
            {
                if (!visited.Add(candidate.Document)) continue;
                foreach (var dependency in (candidate.Document.Runtime?.Dependencies ?? [])
                    .Concat(candidate.Document.Editor?.Dependencies ?? []))
                {
                    if (dependency.Optional) continue;
                    if (!required.TryGetValue(dependency.PackageId, out var items)) required.Add(dependency.PackageId, items = []);
                    items.Add(new(candidate.Document.Id, dependency));
                    // A chosen package is walked only if it provides the target this dependency
                    // asks for. Dependencies of a package selected in this pass are reached in the
                    // next pass.
                    if (choices.TryGetValue(dependency.PackageId, out var chosen) && HasTarget(chosen, dependency.Target))
                        work.Enqueue(chosen);
                }
            }
            if (required.Count > 512) throw new InvalidDataException("The GitHub dependency graph exceeds 512 packages.");

            var changed = false;
            // An unresolvable dependency is reported only after a pass changes nothing, because a
            // later choice may remove the owner that required it.
            string? missing = null;
            foreach (var (id, items) in required)
            {
                token.ThrowIfCancellationRequested();
                // A candidate must provide every target requested by any owner, for example both
                // runtime and editor.
                var targets = items.Select(item => item.Dependency.Target).Distinct().ToArray();
                var selected = LatestMatching(roots, id, targets) ?? LatestMatching(local, id, targets);
                if (selected is null)
                {
                    // Only after installed and already requested packages are exhausted may gitUrl be
                    // touched. Relative declarations are acceptable only if all owners use one exact URL.
                    var urls = items.Select(item => item.Dependency.GitUrl)
                        .Where(url => !string.IsNullOrWhiteSpace(url)).Select(url =>
                        {
                            var parsed = GitHubPackageAddress.Parse(url!);
                            // Addresses with a tree path are kept as trimmed text. Other addresses
                            // reduce to the repository URL, so different spellings of one
                            // repository count as a single source.
                            return parsed.TreePath.Length != 0 ? url!.Trim() : parsed.Source.Url;
                        }).Distinct(StringComparer.Ordinal).ToArray();
                    if (urls.Length == 0)
                    {
                        missing ??= $"{items[0].Owner} requires {id} ({string.Join(", ", targets)}), " +
                            "but no compatible local release or gitUrl is available.";
                        continue;
                    }
                    if (urls.Length != 1) throw new InvalidDataException($"Conflicting gitUrl sources for dependency {id}. Use the same Git address in its declarations.");
                    if (!sources.TryGetValue(urls[0], out var source))
                    {
                        progress.Report("Reading GitHub dependencies");
                        // The caller's snapshot dictionary is reused when it is given and then
                        // filled, so later calls can skip the read.
                        var amount = snapshots is not null && snapshots.TryGetValue(urls[0], out var snapshot)
                            ? snapshot
                            : await repository.ReadAsync(urls[0], progress, token).ConfigureAwait(false);
                        snapshots?.TryAdd(urls[0], amount);
                        source = amount.Where(release => BPackageCompatibility.SupportsEngine(release.Document, engineVersion))
                            .Select(release => new Candidate(release.Document, release)).ToArray();
                        sources[urls[0]] = source;
                    }
                    selected = LatestMatching(source, id, targets);
                    if (selected is null) throw new InvalidDataException($"Git source {urls[0]} has no engine-compatible release of {id} with target {string.Join(", ", targets)}.");
                }
                // The check compares references. Candidate arrays are built once and cached, so
                // reselecting the same release leaves changed false and allows the loop to finish.
                if (!ReferenceEquals(choices.GetValueOrDefault(id), selected))
                {
                    choices[id] = selected;
                    changed = true;
                }
            }
            if (!changed)
            {
                if (missing is not null) throw new InvalidDataException(missing);
                // Requested releases come first, followed by Git-sourced choices. OfType drops
                // installed candidates, whose release is null.
                return requested.Concat(required.Keys.Select(id => choices[id].Release)
                    .OfType<GitHubPackageRelease>().Where(release => !requested.Contains(release)).Distinct()).ToArray();
            }
        }
        throw new InvalidDataException("GitHub dependency resolution did not converge. Check conflicting package versions and sources.");
    }

    /// <summary>
    /// Any target other than "runtime" is checked against the editor section.
    /// </summary>
    private static bool HasTarget(Candidate package, string target) =>
        (target == "runtime" ? package.Document.Runtime : package.Document.Editor) is not null;
    /// <summary>
    /// The ordering is stable, so among equal versions the first candidate in input order wins.
    /// </summary>
    private static Candidate? LatestMatching(IEnumerable<Candidate> candidates, string id, IReadOnlyList<string> targets) =>
        candidates.Where(candidate => candidate.Document.Id.Equals(id, StringComparison.OrdinalIgnoreCase) && targets.All(target => HasTarget(candidate, target)))
            .OrderByDescending(candidate => candidate.Document.PackageVersion, BPackageVersion.Comparer).FirstOrDefault();
    private sealed record Candidate(Editor.Documents.PackageDefinitionDocument Document, GitHubPackageRelease? Release);
    private sealed record Requirement(string Owner, Editor.Documents.PackageDependencyDocument Dependency);
}

internal static class GitHubPackageDiagnostics
{
    /// <summary>
    /// A single lock is shared by all writers of the package log, so concurrent failures append one
    /// whole line at a time.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>Appends a failed package operation to the Hub's package log.</summary>
    internal static void Write(string operation, Exception error)
    {
        // The exception text passes through Redact before it is written. The timestamp uses the
        // UTC round-trip format.
        GitRepositoryDiagnostics.AppendLine(Gate, "packages.log",
            $"{DateTimeOffset.UtcNow:O} {operation}: {GitRepositoryDiagnostics.Redact(error.ToString())}");
    }
}
