/*
 * Installs and removes packages taken from GitHub releases under the packages root's GitHub
 * directory, at one directory per lowercased ID and version, and records each install in a JSON
 * receipt kept next to the package files. Every install or remove holds an exclusive lock file for
 * its whole run. It checks the combined catalog for every relevant engine version, then works
 * inside a private transaction directory. Downloads are staged and hash-checked there, existing
 * targets are moved aside as backups, and the staged trees are moved into place. A failure moves
 * everything back, and the transaction directory is deleted unless a recovery note was written.
 */
namespace MelreTra.Launcher;

using MelreTra.Editor.Documents;
using MelreTra.ProjectSystem;
using System.Diagnostics;
using System.Text.Json;

internal sealed class GitHubPackageManager
{
    /// <summary>
    /// Receipt file name inside every installed release directory; packages may not ship a file of
    /// this name at their root.
    /// </summary>
    internal const string ReceiptName = ".melretra-github.json";
    internal const string ManagedDirectory = "GitHub";
    /// <summary>
    /// Indented output keeps receipts readable on disk.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly LauncherPackageCatalog catalog;
    private readonly GitHubPackageRepository repository;

    public GitHubPackageManager(LauncherPackageCatalog catalog, GitHubPackageRepository repository)
    {
        this.catalog = catalog;
        this.repository = repository;
    }

    /// <summary>
    /// Resolved through the catalog on every access rather than cached.
    /// </summary>
    private string PackagesRoot => catalog.ResolvePackagesRoot();
    private string ManagedRoot => Path.Combine(PackagesRoot, ManagedDirectory);

    /// <summary>
    /// Matches catalog-relative paths with forward slashes; the trailing slash in the prefix stops
    /// names such as "Packages/GitHubX" from matching.
    /// </summary>
    internal static bool IsManagedPath(string path) =>
        path.Equals("Packages/GitHub", StringComparison.OrdinalIgnoreCase) ||
        path.StartsWith("Packages/GitHub/", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Scans two levels below the managed root and returns only directories that hold a receipt.
    /// Any receipt that fails to parse, has the wrong format or version, or sits in a directory
    /// other than Target of its own ID and version aborts the whole listing. Results are sorted by
    /// ID, then newest version first.
    /// </summary>
    internal IReadOnlyList<InstalledGitHubPackage> Installed()
    {
        if (!Directory.Exists(ManagedRoot))
        {
            return [];
        }

        List<InstalledGitHubPackage> packages = [];
        // Dot-prefixed entries such as the transactions directory are skipped at both levels.
        foreach (string owner in Directory.EnumerateDirectories(ManagedRoot)
                     .Where(path => !Path.GetFileName(path).StartsWith('.')))
        {
            LauncherUpdateService.EnsureNoReparsePoints(owner, string.Empty);
            foreach (string directory in Directory.EnumerateDirectories(owner)
                         .Where(path => !Path.GetFileName(path).StartsWith('.')))
            {
                LauncherUpdateService.EnsureNoReparsePoints(directory, ReceiptName);
                string receiptPath = Path.Combine(directory, ReceiptName);
                if (!File.Exists(receiptPath))
                {
                    // A directory with no receipt is not reported; InstallAsync later treats it as
                    // untracked and refuses to overwrite it.
                    continue;
                }

                var receipt = JsonSerializer.Deserialize<GitHubPackageReceipt>(File.ReadAllText(receiptPath))
                              ?? throw new InvalidDataException("Invalid GitHub package installation record.");
                if (receipt.Format != "MelreTra.GitHubPackage" || receipt.Version != 1 ||
                    !directory.Equals(Target(receipt.Id, receipt.PackageVersion), StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException(
                        "GitHub package installation record does not match its directory: " + directory);
                }

                packages.Add(new InstalledGitHubPackage(directory, receipt));
            }
        }

        return packages
            .OrderBy(item => item.Receipt.Id)
            .ThenByDescending(item => item.Receipt.PackageVersion, BPackageVersion.Comparer)
            .ToArray();
    }

    internal async Task InstallAsync(IReadOnlyList<GitHubPackageRelease> releases, string engineVersion,
        IProgress<string>? progress, CancellationToken token,
        IProgress<GitHubPackageProgress>? operation = null,
        bool allVersions = false)
    {
        // The empty-selection check comes after this call, so the returned scope is disposed even
        // when that check throws.
        using var gitFiles = repository.BeginInstall();
        if (releases.Count == 0)
        {
            throw new InvalidDataException("Select packages to install.");
        }

        // Held until the method returns; a concurrent install or remove fails to open the lock
        // file.
        using var ownership = Acquire();
        IReadOnlyList<InstalledGitHubPackage> installed = Installed();
        // With allVersions the filter yields nothing and this check is skipped; engine filtering
        // then happens per version in ResolveDependenciesAsync.
        foreach (GitHubPackageRelease release in releases.Where(_ => !allVersions))
        {
            if (!BPackageCompatibility.SupportsEngine(release.Document, engineVersion))
            {
                throw new InvalidDataException($"Package {release.Document.Id} {release.Document.PackageVersion} requires engine {release.Document.MinimumEngineVersion} or newer.");
            }
        }

        operation?.Report(new GitHubPackageProgress("Resolving package dependencies", "", 0, 0, 0, 0));
        IReadOnlyList<BPackageDefinition> definitions = catalog.GetDefinitions(PackagesRoot);
        // Duplicates are checked once on the user's selection and again after resolution, because
        // dependency resolution can add releases.
        string[] requestedTargets = releases
            .Select(item => Target(item.Document.Id, item.Document.PackageVersion)).ToArray();
        if (requestedTargets.Distinct(StringComparer.OrdinalIgnoreCase).Count() != requestedTargets.Length)
        {
            throw new InvalidDataException("The same package release was selected more than once.");
        }
        releases = await ResolveDependenciesAsync(
            releases, definitions, engineVersion, progress, token, allVersions).ConfigureAwait(false);
        var targets = releases.Select(item => Target(item.Document.Id, item.Document.PackageVersion)).ToArray();
        if (targets.Distinct(StringComparer.OrdinalIgnoreCase).Count() != targets.Length)
        {
            throw new InvalidDataException("The same package release was selected more than once.");
        }

        // Refuses a target that exists without a receipt, one whose receipt names a different
        // source, and an ID and version that already exist elsewhere in the catalog. A matching
        // receipt from the same source is allowed, and that release is then replaced.
        foreach (GitHubPackageRelease release in releases)
        {
            string target = Target(release.Document.Id, release.Document.PackageVersion);
            InstalledGitHubPackage? existing = installed.SingleOrDefault(item =>
                item.Directory.Equals(target, StringComparison.OrdinalIgnoreCase));
            if (Directory.Exists(target) && existing == null)
            {
                throw new IOException("An untracked directory occupies the package destination: " + target);
            }
            if (existing != null && existing.Receipt.Source != release.Source)
            {
                throw new IOException(
                    "This package release is already owned by another GitHub source. Remove that release first.");
            }
            if (definitions.Any(item =>
                item.Document.Id.Equals(release.Document.Id, StringComparison.OrdinalIgnoreCase) &&
                item.Document.PackageVersion == release.Document.PackageVersion &&
                !Path.GetDirectoryName(item.Path).Equals(target, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidDataException(
                    "This package ID and version already exists outside GitHub packages: " + release.Document.Id);
            }
        }

        // Checks the catalog as it would look after the install before any file is downloaded:
        // current definitions minus the directories being replaced, plus the new releases placed
        // at their targets.
        ValidateForEngines(
            definitions.Where(item => !targets.Contains(Path.GetDirectoryName(item.Path), StringComparer.OrdinalIgnoreCase))
                .Concat(releases.Select((release, index) =>
                    new BPackageDefinition(Path.Combine(targets[index], "package.yaml"), release.Document))),
            engineVersion);
        long totalBytes = releases.Sum(release => release.Files.Sum(file => file.Size));
        int totalFiles = releases.Sum(release => release.Files.Count);
        // Holds the last byte count reported for each destination, so a file reporting 100 and
        // then 250 bytes adds 100 and then 150 to receivedBytes.
        Dictionary<string, long> received = new(StringComparer.OrdinalIgnoreCase);
        long receivedBytes = 0;
        var progressGate = new object();
        int completedFiles = 0;
        // Downloads fill 0 to 90 percent by default; for example 300 of 1,000 bytes gives 27.
        // Later stages pass fixed values of 94, 95 to 99 and 100.
        void ReportOperation(string stage, string detail, double? percent = null)
        {
            lock (progressGate)
            {
                operation?.Report(new GitHubPackageProgress(
                    stage,
                    detail,
                    receivedBytes,
                    totalBytes,
                    completedFiles,
                    totalFiles,
                    percent ?? (totalBytes == 0 ? 0 : 90.0 * receivedBytes / totalBytes)));
            }
        }
        ReportOperation("Downloading packages", "");

        // The transaction lives under the managed root with a dot name, so Installed ignores it
        // and staged trees sit on the same volume as their targets for Directory.Move.
        string transaction = Path.Combine(ManagedRoot, ".transactions", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(transaction);
        List<string> stages = [];
        try
        {
            for (int index = 0; index < releases.Count; index++)
            {
                var release = releases[index];
                // Stages are named by release index, so stages[i] always pairs with targets[i] in
                // Commit.
                var stage = Path.Combine(transaction, index.ToString());
                Directory.CreateDirectory(stage);
                stages.Add(stage);
                // An empty release directory means the package is at the repository root;
                // otherwise every file path must start with "Directory/".
                string prefix = release.Directory.Length == 0 ? "" : release.Directory + "/";
                if (release.Files.Sum(file => file.Size) > 2_147_483_648L)
                {
                    throw new InvalidDataException("The selected package exceeds 2 GiB.");
                }
                // Downloads up to six files of one release at once; the first exception cancels
                // the rest and aborts the whole install.
                await Parallel.ForEachAsync(release.Files,
                    new ParallelOptions { MaxDegreeOfParallelism = 6, CancellationToken = token },
                    async (file, cancellation) =>
                    {
                        if (!file.Path.StartsWith(prefix, StringComparison.Ordinal))
                        {
                            throw new InvalidDataException("File is outside the selected package.");
                        }
                        var relative = file.Path[prefix.Length..];
                        if (relative.Equals(ReceiptName, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidDataException("Package contains reserved installation metadata.");
                        }
                        var destination = LauncherUpdateService.ResolvePath(stage, relative);
                        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                        progress?.Report(release.Document.DisplayName + " · " + relative);
                        await repository.DownloadAsync(release, file, destination, progress, cancellation,
                            new GitHubProgressSink<long>(bytes =>
                            {
                                lock (progressGate)
                                {
                                    // The whole update runs under the lock because download
                                    // callbacks arrive from parallel workers.
                                    receivedBytes += bytes - received.GetValueOrDefault(destination);
                                    received[destination] = bytes;
                                    ReportOperation("Downloading packages", relative);
                                }
                            })).ConfigureAwait(false);
                        // A file is counted as completed only after its hash matches the expected
                        // value, compared ignoring case.
                        string expected = file.Sha;
                        string actual = await LauncherUpdateService.HashFileAsync(destination, cancellation).ConfigureAwait(false);
                        if (!expected.Equals(actual, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidDataException("GitHub file verification failed: " + file.Path);
                        }
                        lock (progressGate)
                        {
                            completedFiles++;
                            ReportOperation("Downloading packages", relative);
                        }
                    }).ConfigureAwait(false);

                // The downloaded package.yaml is normalized and serialized again; any difference
                // from the previewed document aborts the install.
                var stagedDefinition = PackageDefinitionLoader.Normalize(
                    YamlUtility.Deserialize<PackageDefinitionDocument>(File.ReadAllText(Path.Combine(stage, "package.yaml"))), stage);
                if (YamlUtility.Serialize(stagedDefinition) != YamlUtility.Serialize(release.Document))
                {
                    throw new InvalidDataException(
                        "Package definition changed after the preview. Read the GitHub package list again.");
                }
                // The receipt stores the file list and commit; Remove compares the commit to
                // detect a release that was reinstalled since the list was read.
                var receipt = new GitHubPackageReceipt
                {
                    Id = stagedDefinition.Id,
                    PackageVersion = stagedDefinition.PackageVersion,
                    DisplayName = stagedDefinition.DisplayName,
                    Source = release.Source,
                    Commit = release.Commit,
                    PackageDirectory = release.Directory,
                    Files = release.Files.ToList()
                };
                File.WriteAllText(Path.Combine(stage, ReceiptName), JsonSerializer.Serialize(receipt, JsonOptions));
            }

            ReportOperation("Verifying packages", "", 94);
            // Runs the same catalog check again after the downloads, with the new definitions now
            // pointing at their staged directories, before anything is committed.
            ValidateForEngines(
                definitions.Where(item => !targets.Contains(Path.GetDirectoryName(item.Path), StringComparer.OrdinalIgnoreCase))
                    .Concat(releases.Select((release, index) =>
                        new BPackageDefinition(Path.Combine(stages[index], "package.yaml"), release.Document))),
                engineVersion);

            // This is the last point where cancelling leaves the installed packages untouched.
            // Cancelling inside the commit callback makes Commit roll back every target already
            // moved.
            token.ThrowIfCancellationRequested();
            Commit(transaction, targets, stages, count =>
            {
                token.ThrowIfCancellationRequested();
                // With two targets this reports 97 and then 99.
                ReportOperation("Installing packages", "", 95 + 4.0 * count / targets.Length);
            });
            ReportOperation("Package operation completed", "", 100);
        }
        finally
        {
            // Runs on success and on failure. On success it also deletes the backups of replaced
            // releases. The catalog is refreshed even when the install fails.
            Cleanup(transaction);
            catalog.Refresh(PackagesRoot);
        }
    }

    /// <summary>
    /// Deletes the selected releases by committing their targets with no staged replacements. It
    /// first checks that each release is still installed from the same commit and that the
    /// remaining catalog still resolves.
    /// </summary>
    internal void Remove(IReadOnlyList<InstalledGitHubPackage> selected, string engineVersion,
        IProgress<GitHubPackageProgress>? progress = null, CancellationToken token = default)
    {
        if (selected.Count == 0)
        {
            throw new InvalidDataException("Select installed GitHub packages to remove.");
        }

        using var ownership = Acquire();
        token.ThrowIfCancellationRequested();
        progress?.Report(new GitHubPackageProgress("Checking package dependencies", "", 0, 0, 0, 0));
        var installed = Installed();
        var targets = selected
            .Select(item => item.Directory)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        foreach (var item in selected)
        {
            // Directories are compared by exact string here, unlike the case-insensitive
            // comparisons used elsewhere.
            if (!installed.Any(value => value.Directory == item.Directory && value.Receipt.Commit == item.Receipt.Commit))
            {
                throw new IOException("The installed package changed. Reload the list before removing it.");
            }
        }
        // Removal is rejected before anything moves if a remaining package would lose a required
        // dependency.
        ValidateForEngines(
            catalog.GetDefinitions(PackagesRoot).Where(item =>
                !targets.Contains(Path.GetDirectoryName(item.Path), StringComparer.OrdinalIgnoreCase)),
            engineVersion);

        var transaction = Path.Combine(ManagedRoot, ".transactions", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(transaction);
        try
        {
            token.ThrowIfCancellationRequested();
            // With no stages, Commit only moves each target into a backup directory, and Cleanup
            // then deletes it. With four targets progress reports 23.75, 47.5, 71.25 and 95.
            Commit(transaction, targets, Array.Empty<string>(), count =>
            {
                token.ThrowIfCancellationRequested();
                progress?.Report(new GitHubPackageProgress(
                    "Removing packages",
                    "",
                    0,
                    0,
                    count,
                    targets.Length,
                    95.0 * count / targets.Length));
            });
            progress?.Report(new GitHubPackageProgress(
                "Package operation completed", "", 0, 0, targets.Length, targets.Length, 100));
        }
        finally
        {
            Cleanup(transaction);
            catalog.Refresh(PackagesRoot);
        }
    }

    /// <summary>
    /// Checks one engine's view of the catalog. The resolver must pick a release for each ID, and
    /// ToDictionary throws if it picks two for one ID. The newest definition of each ID must then
    /// have every required dependency selected, and the dependency must have a runtime part for
    /// runtime targets or an editor part for any other target.
    /// </summary>
    private static void ValidateCatalog(IEnumerable<BPackageDefinition> releases)
    {
        var definitions = releases.ToArray();
        LauncherPackageValidation.ValidateCompatibleReleases(definitions);
        LauncherPackageCatalog.BuildPackageInfos(definitions);
        var selected = BPackageReleaseResolver.Resolve(definitions)
            .ToDictionary(item => item.Document.Id, StringComparer.OrdinalIgnoreCase);
        foreach (var definition in definitions.GroupBy(item => item.Document.Id, StringComparer.OrdinalIgnoreCase)
                     .Select(group => group.OrderByDescending(
                         item => item.Document.PackageVersion, BPackageVersion.Comparer).First()))
        {
            foreach (var dependency in (definition.Document.Runtime?.Dependencies ?? [])
                         .Concat(definition.Document.Editor?.Dependencies ?? []))
            {
                if (dependency.Optional)
                {
                    continue;
                }
                if (!selected.TryGetValue(dependency.PackageId, out var target) ||
                    dependency.Target == "runtime" && target.Document.Runtime == null ||
                    dependency.Target != "runtime" && target.Document.Editor == null)
                {
                    throw new InvalidDataException(
                        $"{definition.Document.Id} requires {dependency.PackageId} ({dependency.Target}). Install its dependencies together, or remove dependent packages together.");
                }
            }
            if (!selected.ContainsKey(definition.Document.Id))
            {
                throw new InvalidDataException("Package dependencies cannot be resolved: " + definition.Document.Id);
            }
        }
    }

    /// <summary>
    /// Without allVersions this is a single resolution against the current engine. Otherwise it
    /// resolves once for each engine version from the current one upward that some requested
    /// release names as its minimum. For example, engine 1.0 with requested minimums 1.0 and 1.2
    /// resolves at 1.0 and then 1.2. It shares one snapshot cache across versions and merges
    /// results by ID and version.
    /// </summary>
    private async Task<IReadOnlyList<GitHubPackageRelease>> ResolveDependenciesAsync(
        IReadOnlyList<GitHubPackageRelease> requested,
        IEnumerable<BPackageDefinition> installed, string engineVersion,
        IProgress<string>? progress, CancellationToken token, bool allVersions)
    {
        if (!allVersions)
        {
            return await GitHubPackageDependencies.ResolveAsync(
                requested, installed, repository, engineVersion, progress, token).ConfigureAwait(false);
        }
        var snapshots = new Dictionary<string, IReadOnlyList<GitHubPackageRelease>>(StringComparer.Ordinal);
        var result = new Dictionary<string, GitHubPackageRelease>(StringComparer.OrdinalIgnoreCase);
        foreach (var version in requested.Select(release => release.Document.MinimumEngineVersion)
                     .Append(engineVersion).Where(version => BPackageVersion.Comparer.Compare(version, engineVersion) >= 0).Distinct()
                     .Order(BPackageVersion.Comparer))
        {
            var versionRequested = requested.Where(release =>
                BPackageCompatibility.SupportsEngine(release.Document, version)).ToArray();
            if (versionRequested.Length == 0)
            {
                continue;
            }
            foreach (var release in await GitHubPackageDependencies.ResolveAsync(
                         versionRequested, installed, repository, version, progress, token, snapshots)
                         .ConfigureAwait(false))
            {
                var key = release.Document.Id + "\n" + release.Document.PackageVersion;
                // The same ID and version reached through two resolutions must come from the same
                // source and commit.
                if (result.TryGetValue(key, out var existing) &&
                    (existing.Source != release.Source || existing.Commit != release.Commit))
                {
                    throw new InvalidDataException(
                        "Conflicting Git sources for package release: " + release.Document.Id);
                }
                result[key] = release;
            }
        }
        return result.Values.ToArray();
    }

    /// <summary>
    /// Runs ValidateCatalog once for the current engine and once for each higher minimum engine
    /// version found among the definitions, each time with only the definitions that support that
    /// version.
    /// </summary>
    private static void ValidateForEngines(IEnumerable<BPackageDefinition> definitions, string engineVersion)
    {
        var snapshot = definitions.ToArray();
        foreach (var version in snapshot.Select(item => item.Document.MinimumEngineVersion).Append(engineVersion)
                     .Where(version => BPackageVersion.Comparer.Compare(version, engineVersion) >= 0).Distinct())
        {
            ValidateCatalog(snapshot.Where(item => BPackageCompatibility.SupportsEngine(item.Document, version)));
        }
    }

    /// <summary>
    /// Maps an ID and version to ManagedRoot/lowercased ID/version after validating both. IDs
    /// containing a slash are refused so each package stays one directory level deep; the version
    /// keeps its case.
    /// </summary>
    private string Target(string id, string version)
    {
        BPackageVersion.Validate(version);
        LauncherUpdateService.ValidateRelativePath(id);
        if (id.Contains('/'))
        {
            throw new InvalidDataException("Package ID must be a single directory name.");
        }
        return LauncherUpdateService.ResolvePath(ManagedRoot, $"{id.ToLowerInvariant()}/{version}");
    }

    /// <summary>
    /// Opens the lock file without sharing, so a second holder gets an IOException until the caller
    /// disposes the stream. Reparse points are checked before the managed root is created and used.
    /// </summary>
    private FileStream Acquire()
    {
        LauncherUpdateService.EnsureNoReparsePoints(PackagesRoot, ManagedDirectory);
        Directory.CreateDirectory(ManagedRoot);
        LauncherUpdateService.EnsureNoReparsePoints(ManagedRoot, ".operation.lock");
        string path = Path.Combine(ManagedRoot, ".operation.lock");
        return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    /// <summary>
    /// Moves each existing target to backup-index in the transaction and, when stages are given,
    /// moves the matching stage into place. A failure, including one thrown by the progress
    /// callback, undoes the steps in reverse order.
    /// </summary>
    private static void Commit(string transaction, string[] targets, IReadOnlyList<string> stages,
        Action<int>? progress = null)
    {
        List<(string Target, string Backup, bool Installed)> committed = [];
        try
        {
            for (int index = 0; index < targets.Length; index++)
            {
                string target = targets[index];
                string backup = Path.Combine(transaction, "backup-" + index);
                CheckTree(target);
                if (Directory.Exists(target))
                {
                    Directory.Move(target, backup);
                }
                // Recorded before the stage is moved, so a failed move still restores the backup.
                committed.Add((target, backup, false));

                if (stages.Count > 0)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    Directory.Move(stages[index], target);
                    committed[^1] = (target, backup, true);
                }
                progress?.Invoke(index + 1);
            }
        }
        catch (Exception failure)
        {
            try
            {
                foreach (var item in committed.AsEnumerable().Reverse())
                {
                    if (item.Installed)
                    {
                        Directory.Delete(item.Target, true);
                    }
                    if (Directory.Exists(item.Backup))
                    {
                        Directory.Move(item.Backup, item.Target);
                    }
                }
            }
            catch (Exception rollback)
            {
                // If rollback itself fails, the target and backup pairs are written out. Cleanup
                // sees this file and keeps the transaction directory, and the thrown IOException
                // carries both failures.
                File.WriteAllText(Path.Combine(transaction, "RECOVERY.txt"),
                    "Package rollback could not finish. Preserve this directory and its backups.\n" +
                    JsonSerializer.Serialize(committed.Select(item => new { item.Target, item.Backup })));
                throw new IOException(
                    "Package rollback could not finish. Backups were retained in " + transaction,
                    new AggregateException(failure, rollback));
            }
            throw;
        }
    }

    /// <summary>
    /// Walks the whole tree with an explicit stack and throws on the first symbolic link or
    /// junction. A missing directory passes after its own reparse-point check.
    /// </summary>
    private static void CheckTree(string directory)
    {
        LauncherUpdateService.EnsureNoReparsePoints(directory, string.Empty);
        if (!Directory.Exists(directory))
        {
            return;
        }
        Stack<string> directories = new();
        directories.Push(directory);
        while (directories.TryPop(out var current))
        {
            foreach (var child in Directory.EnumerateFileSystemEntries(current))
            {
                if ((File.GetAttributes(child) & FileAttributes.ReparsePoint) != 0)
                {
                    throw new IOException("Package contains a symbolic link or junction: " + child);
                }
                if (Directory.Exists(child))
                {
                    directories.Push(child);
                }
            }
        }
    }

    /// <summary>
    /// Skips deletion when a recovery note exists so backups survive. The tree is checked for links
    /// before the recursive delete, and only IO and access errors are traced and ignored.
    /// </summary>
    private static void Cleanup(string transaction)
    {
        if (File.Exists(Path.Combine(transaction, "RECOVERY.txt")))
        {
            return;
        }
        try
        {
            CheckTree(transaction);
            Directory.Delete(transaction, true);
        }
        catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException)
        {
            Trace.WriteLine(cleanup.Message);
        }
    }
}
