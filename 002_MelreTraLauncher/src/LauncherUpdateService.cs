/*
 * Compares a local installation against the Engine folder of a remote Git snapshot and then stages
 * the files needed to bring it up to date. CheckAsync opens a snapshot of the "main" branch and
 * hashes local files into a plan. The plan lists the remote files, the added, modified and deleted
 * paths, and a baseline of each local file as it was seen. If the check finds updates, its
 * snapshot stays in _previewSnapshot, guarded by _snapshotGate, until DownloadAsync takes it, or
 * until ClearPreview, Dispose or a later check releases it. DownloadAsync needs a plan from
 * CheckAsync. It re-verifies that baseline, gathers every changed blob from staging, local files
 * or Git, verifies and copies them into the workspace staging folder, and writes the plan there as
 * JSON.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MelreTra.Launcher;

/// <summary>
/// Checks for and stages updates of the Engine distribution from a Git repository.
/// </summary>
internal sealed class LauncherUpdateService : IDisposable
{
    /// <summary>
    /// Used both to read the installed manifest and to write the staged plan; case-insensitive
    /// property names let the manifest load regardless of casing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// IsProtected matches these against every path segment, not only the first, so
    /// "Packages/Temp/a.bin" is protected because of its "Temp" segment.
    /// </summary>
    private static readonly HashSet<string> ProtectedRoots = new(StringComparer.OrdinalIgnoreCase)
    {
        "Preferences", "EditorData", "Temp", ".git", ".melretra-update-manifest.json"
    };

    private readonly string _repositoryUrl;
    private readonly GitRepositoryClient _git;
    /// <summary>
    /// Held only when the last check found updates; DownloadCoreAsync exchanges it out and becomes
    /// its owner, disposing it when done.
    /// </summary>
    private GitRepositorySnapshot? _previewSnapshot;
    /// <summary>
    /// Shared by CheckCoreAsync, Dispose and ClearPreview so that storing a snapshot and marking
    /// the service disposed cannot interleave.
    /// </summary>
    private readonly object _snapshotGate;
    private bool _disposed;

    public LauncherUpdateService(string? repositoryUrl = null, GitRepositoryClient? git = null)
    {
        // Without an explicit repository, a built-in repository address is used; the same address
        // later opens the snapshot again at the exact commit.
        _repositoryUrl = repositoryUrl ?? "https://code.example/engine-team/MelreTra.git";
        _git = git ?? new GitRepositoryClient();
        _snapshotGate = new object();
    }

    /// <summary>
    /// Runs the whole check on the thread pool, so the file hashing never runs on the caller's
    /// thread.
    /// </summary>
    internal Task<LauncherUpdatePlan> CheckAsync(
        string installationRoot,
        IProgress<LauncherUpdateProgress> progress,
        CancellationToken cancellationToken)
    {
        return Task.Run(() => CheckCoreAsync(installationRoot, progress, cancellationToken));
    }

    private async Task<LauncherUpdatePlan> CheckCoreAsync(
        string installationRoot,
        IProgress<LauncherUpdateProgress> progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(progress);
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The trimmed full path is what IsInside and ResolvePath compare against, so a trailing
        // separator in the argument does not change the results.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installationRoot));
        if (!Directory.Exists(root))
        {
            throw new DirectoryNotFoundException("The Hub installation directory was not found.");
        }

        // An empty relative path checks only the root and its ancestors for links or junctions.
        EnsureNoReparsePoints(root, "");
        // Any earlier preview is released before a new snapshot is opened, so a failed or
        // up-to-date check never leaves a stale snapshot for DownloadAsync.
        Interlocked.Exchange(ref _previewSnapshot, null)?.Dispose();
        // Git connection messages are forwarded as "Connecting" progress with zero counts and no
        // percentage.
        var snapshot = await _git.OpenAsync(_repositoryUrl, "main", "Engine",
            new GitHubProgressSink<string>(message => progress.Report(new LauncherUpdateProgress(
                "Connecting", message, 0, 0, null, null, null))),
            cancellationToken, root).ConfigureAwait(false);
        // Every failure after the snapshot is opened, including cancellation and the disposed
        // check inside the lock, disposes it before rethrowing.
        try
        {
            var plan = await CompareSnapshotAsync(root, snapshot, progress, cancellationToken).ConfigureAwait(false);
            if (plan.HasUpdates)
            {
                // The snapshot is stored under the same lock that Dispose takes, so a concurrent
                // Dispose cannot miss it, and an overlapping check's stored snapshot is released. If
                // the service was disposed or the check cancelled, the throw lands in the catch block
                // below, which disposes the snapshot.
                lock (_snapshotGate)
                {
                    ObjectDisposedException.ThrowIf(_disposed, this);
                    cancellationToken.ThrowIfCancellationRequested();
                    Interlocked.Exchange(ref _previewSnapshot, snapshot)?.Dispose();
                }
            }
            else
            {
                // With nothing to download there is no reason to keep the snapshot open.
                snapshot.Dispose();
            }
            return plan;
        }
        catch
        {
            snapshot.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Builds the plan in three passes: it collects and validates the remote file list, hashes
    /// local copies of those files, then marks locally managed files the remote no longer has as
    /// deletions.
    /// </summary>
    private async Task<LauncherUpdatePlan> CompareSnapshotAsync(
        string root,
        GitRepositorySnapshot snapshot,
        IProgress<LauncherUpdateProgress> progress,
        CancellationToken cancellationToken)
    {
        var commitSha = snapshot.Commit;
        var engineTree = snapshot.Tree;
        var commitMessage = snapshot.Message;
        // A trailing ".git" is dropped before "/commit/<sha>" is appended; "repo.git" becomes
        // "repo/commit/<sha>".
        var commitUrl = (_repositoryUrl.EndsWith(".git", StringComparison.Ordinal) ? _repositoryUrl[..^4] : _repositoryUrl) + "/commit/" + commitSha;
        var files = new List<LauncherUpdateFile>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var gitFile in snapshot.Files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The prefix test is ordinal and case-sensitive, matching how the snapshot reports Git
            // paths.
            if (!gitFile.Path.StartsWith("Engine/", StringComparison.Ordinal))
            {
                throw new InvalidDataException("File is outside the Engine distribution.");
            }

            var relative = gitFile.Path["Engine/".Length..];
            ValidateRelativePath(relative);
            // Protected paths are skipped before the duplicate check, so they never appear in the
            // plan and never enter the seen set.
            if (IsProtected(relative))
            {
                continue;
            }
            // The set ignores case, so "Lib/a.dll" and "lib/A.dll" count as one path and reject
            // the whole snapshot.
            if (!seen.Add(relative))
            {
                throw new InvalidDataException("Duplicate path in the Engine distribution: " + relative);
            }
            files.Add(new LauncherUpdateFile(relative, gitFile.Sha, gitFile.Size));
        }
        // Only a top-level "MelreTra.Hub.exe" counts; a copy in a subfolder does not satisfy this
        // check.
        if (!files.Any(file => file.Path.Equals("MelreTra.Hub.exe", StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidDataException("The remote Engine distribution does not contain MelreTra.Hub.exe.");
        }

        // Sorting fixes the order of comparison, progress and the stored Files list, whatever
        // order the snapshot lists files in.
        files.Sort((left, right) => StringComparer.OrdinalIgnoreCase.Compare(left.Path, right.Path));
        var previous = await ReadPreviousManifestAsync(root, cancellationToken).ConfigureAwait(false);
        // Candidates for deletion are the paths in the previous manifest, every file found under
        // "BEgine" and "Packages", and the Hub executable, all matched ignoring case.
        var managed = new HashSet<string>(previous, StringComparer.OrdinalIgnoreCase);
        foreach (var folder in new[] { "BEgine", "Packages" })
        {
            EnumerateManagedFiles(root, folder, managed, cancellationToken);
        }
        if (File.Exists(Path.Combine(root, "MelreTra.Hub.exe")))
        {
            managed.Add("MelreTra.Hub.exe");
        }

        var changes = new List<LauncherUpdateChange>();
        var originals = new List<LauncherUpdateLocalFile>();
        // Starting at zero is harmless because index 0 always reports; after that, reports are
        // limited to one per 50 ms plus the last file.
        var lastCompareTimestamp = 0L;
        for (var index = 0; index < files.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var file = files[index];
            var now = Stopwatch.GetTimestamp();
            if (index == 0 || index == files.Count - 1 ||
                Stopwatch.GetElapsedTime(lastCompareTimestamp, now).TotalMilliseconds >= 50)
            {
                lastCompareTimestamp = now;
                // The percentage uses the index before the file is compared, so with 200 files the
                // last report shows 99.5 and only the "Ready" report reaches 100.
                progress.Report(new LauncherUpdateProgress("Comparing", file.Path, index, files.Count,
                    100d * index / files.Count, file.Path, null));
            }
            // Each path is checked for links before it is resolved or hashed, so nothing outside
            // the installation is read through one.
            EnsureNoReparsePoints(root, file.Path);
            var destination = ResolvePath(root, file.Path);
            if (Directory.Exists(destination))
            {
                throw new IOException("A directory occupies an expected file path: " + file.Path);
            }
            if (!File.Exists(destination))
            {
                // An absent file is recorded with an empty SHA and size 0, so the download can
                // detect a file that appeared after the check.
                originals.Add(new LauncherUpdateLocalFile(file.Path, false, string.Empty, 0));
                changes.Add(new LauncherUpdateChange(file.Path, LauncherUpdateChangeKind.Added, file.Size));
                continue;
            }

            var localLength = new FileInfo(destination).Length;
            // HashFileAsync produces Git's blob id, so a match means the local content equals the
            // remote blob byte for byte.
            var localSha = await HashFileAsync(destination, cancellationToken).ConfigureAwait(false);
            originals.Add(new LauncherUpdateLocalFile(file.Path, true, localSha, localLength));
            if (!string.Equals(localSha, file.Sha, StringComparison.OrdinalIgnoreCase))
            {
                changes.Add(new LauncherUpdateChange(file.Path, LauncherUpdateChangeKind.Modified, file.Size));
            }
            else
            {
                // An unchanged file takes the local length, because ValidatePlan rejects any file
                // that has a negative, unresolved size and is not listed as a change.
                files[index] = file with { Size = localLength };
            }
        }

        // Paths the remote still lists are skipped; managed paths whose file is already gone
        // produce no change and no baseline entry.
        foreach (var oldPath in managed.Order(StringComparer.OrdinalIgnoreCase))
        {
            if (seen.Contains(oldPath))
            {
                continue;
            }
            EnsureNoReparsePoints(root, oldPath);
            var destination = ResolvePath(root, oldPath);
            if (File.Exists(destination))
            {
                var originalLength = new FileInfo(destination).Length;
                // The hash and length of a file to be deleted go into the baseline, so the
                // download can refuse if it is edited before installation.
                originals.Add(new LauncherUpdateLocalFile(oldPath, true,
                    await HashFileAsync(destination, cancellationToken).ConfigureAwait(false), originalLength));
                changes.Add(new LauncherUpdateChange(
                    oldPath, LauncherUpdateChangeKind.Deleted, originalLength));
            }
        }

        // The workspace is keyed by installation root and commit, so the plan and staged files
        // belong to this exact commit.
        var workspace = LauncherUpdateWorkspace.GetOrCreate(root, commitSha);
        var result = new LauncherUpdatePlan
        {
            InstallationRoot = root,
            WorkspaceRoot = workspace,
            CommitSha = commitSha,
            EngineTreeSha = engineTree,
            CommitMessage = commitMessage,
            CommitUrl = commitUrl,
            Files = files,
            Changes = changes,
            OriginalFiles = originals,
            PreviousManagedFiles = managed.Order(StringComparer.OrdinalIgnoreCase).ToArray(),
            CheckedAtUtc = DateTimeOffset.UtcNow
        };
        // The final report always shows 100 percent, whether or not updates were found.
        progress.Report(new LauncherUpdateProgress("Ready",
            result.HasUpdates ? "Update preview is ready" : "The installation is up to date",
            files.Count, files.Count, 100, null, null));
        return result;
    }

    internal Task<LauncherUpdatePlan> DownloadAsync(
        LauncherUpdatePlan plan,
        IProgress<LauncherUpdateProgress> progress,
        CancellationToken cancellationToken)
    {
        // Like CheckAsync, the download runs entirely on the thread pool.
        return Task.Run(() => DownloadCoreAsync(plan, progress, cancellationToken));
    }

    /// <summary>
    /// Stages a checked plan. It confirms the installation still matches the baseline, finds a
    /// verified source for each changed blob, copies it to every staging path that needs it, and
    /// returns the plan with resolved sizes.
    /// </summary>
    private async Task<LauncherUpdatePlan> DownloadCoreAsync(
        LauncherUpdatePlan plan,
        IProgress<LauncherUpdateProgress> progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(progress);
        // The preview is taken out first, so the finally block disposes it even on the early
        // return for a plan without updates.
        var snapshot = Interlocked.Exchange(ref _previewSnapshot, null);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!plan.HasUpdates)
            {
                return plan;
            }
            ValidatePlan(plan);
            // The busy check runs both before and after the download lock is taken, so an
            // installation that starts while the lock is awaited is still caught.
            LauncherUpdateWorkspace.ThrowIfInstallationBusy(plan.InstallationRoot);
            using var workspaceLock = LauncherUpdateWorkspace.AcquireDownloadLock(plan.InstallationRoot,
                plan.WorkspaceRoot);
            LauncherUpdateWorkspace.ThrowIfInstallationBusy(plan.InstallationRoot);
            foreach (var original in plan.OriginalFiles)
            {
                cancellationToken.ThrowIfCancellationRequested();
                EnsureNoReparsePoints(plan.InstallationRoot, original.Path);
                var destination = ResolvePath(plan.InstallationRoot, original.Path);
                // Despite its name, the variable is true when the path differs from the baseline.
                // A file recorded as absent fails if a file or directory is now there. A file
                // recorded as present fails if it is gone, its length differs, or its hash
                // differs. Length is compared first so an unequal size skips hashing.
                var exists = !original.Exists
                    ? File.Exists(destination) || Directory.Exists(destination)
                    : original.Exists && (!File.Exists(destination) ||
                    new FileInfo(destination).Length != original.Size || !string.Equals(
                        await HashFileAsync(destination, cancellationToken).ConfigureAwait(false),
                        original.Sha, StringComparison.OrdinalIgnoreCase));
                if (exists)
                {
                    throw new IOException("The installation changed after the update check. Check for updates again: " + original.Path);
                }
            }

            // Links are ruled out on the workspace entries this method creates, deletes or writes
            // before any of them is touched.
            EnsureNoReparsePoints(plan.WorkspaceRoot, "staging");
            EnsureNoReparsePoints(plan.WorkspaceRoot, "update-plan.json");
            EnsureNoReparsePoints(plan.WorkspaceRoot, "update-plan.json.part");
            Directory.CreateDirectory(plan.StagingRoot);
            // The old plan is removed before staging starts and only rewritten after all copies
            // succeed, so a plan file never describes a partly staged download.
            if (File.Exists(plan.PlanPath))
            {
                File.Delete(plan.PlanPath);
            }
            // A held snapshot from another commit cannot supply this plan's blobs; if Git files
            // are needed, a new snapshot is opened at the plan's commit below.
            if (snapshot is not null && snapshot.Commit != plan.CommitSha)
            {
                snapshot.Dispose();
                snapshot = null;
            }

            // The code treats each group's first entry as the blob's representative, taking the
            // SHA and size for the whole group from it.
            var groups = plan.GetChangedBlobGroups();
            var sources = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var missing = new List<LauncherUpdateFile>();
            var localBlobs = plan.OriginalFiles
                .Where(file => file.Exists)
                .ToLookup(file => file.Sha, StringComparer.OrdinalIgnoreCase);
            foreach (var group in groups)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A source is chosen in this order: a staged copy from an earlier run whose size
                // (when known) and hash still match, then any local file whose baseline has the
                // same SHA, and only then a Git download.
                var retained = group[0];
                string? retainedSource = null;
                foreach (var candidate in group)
                {
                    EnsureNoReparsePoints(plan.WorkspaceRoot, "staging/" + candidate.Path);
                    var candidatePath = ResolvePath(plan.StagingRoot, candidate.Path);
                    var exists = File.Exists(candidatePath) &&
                        (retained.Size < 0 || new FileInfo(candidatePath).Length == retained.Size) &&
                        string.Equals(await HashFileAsync(candidatePath, cancellationToken).ConfigureAwait(false),
                            retained.Sha, StringComparison.OrdinalIgnoreCase);
                    if (!exists)
                    {
                        continue;
                    }
                    retainedSource = candidatePath;
                    break;
                }
                // The local candidates come from the baseline that was just re-verified, and their
                // content is hashed again in the verification pass below.
                retainedSource ??= localBlobs[retained.Sha]
                    .Select(file => ResolvePath(plan.InstallationRoot, file.Path)).FirstOrDefault();
                if (retainedSource is not null)
                {
                    sources.Add(retained.Sha, retainedSource);
                }
                else
                {
                    missing.Add(retained);
                }
            }
            if (missing.Count > 0)
            {
                // Opening at the plan's commit rather than at "main" keeps the download tied to
                // the previewed commit even if the branch has moved.
                snapshot ??= await _git.OpenAsync(_repositoryUrl, plan.CommitSha, "Engine",
                    new GitHubProgressSink<string>(message => progress.Report(new LauncherUpdateProgress(
                        "Downloading", message, 0, 0, null, null, null))), cancellationToken,
                    plan.InstallationRoot).ConfigureAwait(false);
                // The Engine tree must be identical, not just the commit id, before any fetched
                // file is trusted.
                if (snapshot.Tree != plan.EngineTreeSha)
                {
                    throw new InvalidDataException("The Git snapshot does not match the update preview.");
                }
                // Keys are ordinal because Git paths are case-sensitive, unlike the installation
                // paths used elsewhere.
                var gitFiles = snapshot.Files.ToDictionary(file => file.Path, StringComparer.Ordinal);
                foreach (var file in missing)
                {
                    if (!gitFiles.TryGetValue("Engine/" + file.Path, out var gitFile) || gitFile.Sha != file.Sha)
                    {
                        throw new InvalidDataException("The Git snapshot does not match the update preview: " + file.Path);
                    }
                }

                // Only the blobs no staged or local copy could supply are fetched.
                await snapshot.FetchFilesAsync(
                    missing.Select(file => "Engine/" + file.Path), cancellationToken).ConfigureAwait(false);
                foreach (var file in missing)
                {
                    sources.Add(file.Sha, ResolvePath(snapshot.Root, "Engine/" + file.Path));
                }
            }

            // Every source is hashed again, whether staged, local or fetched, and its real length
            // is recorded per SHA for resolving sizes below.
            var sizes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            foreach (var group in groups)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var file = group[0];
                var source = sources[file.Sha];
                var size = new FileInfo(source).Length;
                // The && binds first: a known size that differs fails, and a hash mismatch fails
                // regardless of size.
                if (file.Size >= 0 && file.Size != size ||
                    !string.Equals(await HashFileAsync(source, cancellationToken).ConfigureAwait(false),
                        file.Sha, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("Git file verification failed: " + file.Path);
                }
                sizes.Add(file.Sha, size);
            }
            var fileShas = plan.Files.ToDictionary(file => file.Path, file => file.Sha, StringComparer.OrdinalIgnoreCase);
            // Files take the measured size of their blob. Non-deleted changes look up their size
            // through their path's SHA, while deleted changes keep the local length from the
            // check.
            plan = plan with
            {
                Files = plan.Files.Select(file => sizes.TryGetValue(file.Sha, out var size)
                    ? file with { Size = size }
                    : file).ToArray(),
                Changes = plan.Changes.Select(change => change.Kind == LauncherUpdateChangeKind.Deleted
                    ? change
                    : change with { Size = sizes[fileShas[change.Path]] }).ToArray()
            };
            // Any size still negative belongs to a file whose blob was not among the changed
            // groups, so the plan cannot be installed.
            if (plan.Files.Any(file => file.Size < 0))
            {
                throw new InvalidDataException("The installation plan has unresolved file sizes.");
            }
            var completed = 0L;
            var total = plan.DownloadBytes;
            foreach (var group in plan.GetChangedBlobGroups())
            {
                cancellationToken.ThrowIfCancellationRequested();
                var file = group[0];
                var source = sources[file.Sha];
                var copyTasks = group
                    .Where(destination => !string.Equals(ResolvePath(plan.StagingRoot, destination.Path),
                        source, StringComparison.OrdinalIgnoreCase))
                    .ToArray();
                // Destinations equal to the source are filtered out beforehand, so a staged copy
                // that already served as the source is not copied onto itself.
                await StageBlobCopiesAsync(plan, copyTasks, source,
                    _ => { }, cancellationToken).ConfigureAwait(false);
                // Progress advances once per blob by the representative's size, not once per copy,
                // so a blob staged to three paths counts its bytes once.
                completed += file.Size;
                progress.Report(new LauncherUpdateProgress("Downloading",
                    "Copying Git files", completed, total,
                    total == 0 ? 100 : 100d * completed / total, file.Path, null));
            }
            cancellationToken.ThrowIfCancellationRequested();
            // The plan is written to a ".part" file and moved over the final name, so readers see
            // either no plan or the complete JSON.
            await File.WriteAllTextAsync(plan.PlanPath + ".part",
                JsonSerializer.Serialize(plan, JsonOptions),
                cancellationToken).ConfigureAwait(false);
            File.Move(plan.PlanPath + ".part", plan.PlanPath, true);
            progress.Report(new LauncherUpdateProgress("Ready", "Download verified; ready to install",
                total, total, 100, null, null));
            return plan;
        }
        finally
        {
            // Disposes whichever snapshot is held at the end: the taken preview or one opened for
            // the missing blobs.
            snapshot?.Dispose();
        }
    }

    /// <summary>
    /// Copies one verified source to each file in the group. Each copy is written to a uniquely
    /// named temporary file under "partial" and then moved into place, so a staging path holds
    /// either its old content or a full copy.
    /// </summary>
    private static async Task StageBlobCopiesAsync(
        LauncherUpdatePlan plan,
        IReadOnlyList<LauncherUpdateFile> group,
        string verifiedSource,
        Action<LauncherUpdateFile> reportCopy,
        CancellationToken cancellationToken)
    {
        foreach (var file in group)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var destination = ResolvePath(plan.StagingRoot, file.Path);
            EnsureNoReparsePoints(plan.WorkspaceRoot, "staging/" + file.Path);
            // A directory at the target path cannot be replaced by a file, so staging stops
            // instead of merging into it.
            if (Directory.Exists(destination))
            {
                throw new IOException("A directory occupies an expected staging file path: " + file.Path);
            }
            if (destination.Equals(verifiedSource, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            reportCopy(file);
            cancellationToken.ThrowIfCancellationRequested();
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            EnsureNoReparsePoints(plan.WorkspaceRoot, "partial");
            Directory.CreateDirectory(Path.Combine(plan.WorkspaceRoot, "partial"));
            // A new GUID name per copy plus FileMode.CreateNew ensures the temporary file is never
            // shared with another copy.
            var partial = Path.Combine(plan.WorkspaceRoot, "partial", Guid.NewGuid().ToString("N") + ".part");
            try
            {
                using (var input = new FileStream(verifiedSource,
                    FileMode.Open, FileAccess.Read, FileShare.Read, 81920,
                    FileOptions.SequentialScan | FileOptions.Asynchronous))
                using (var output = new FileStream(partial,
                    FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920,
                    FileOptions.SequentialScan | FileOptions.Asynchronous))
                {
                    await input.CopyToAsync(output, 81920, cancellationToken).ConfigureAwait(false);
                    await output.FlushAsync(cancellationToken).ConfigureAwait(false);
                }
                // Checking again after the copy means a cancelled copy never replaces the staged
                // file.
                cancellationToken.ThrowIfCancellationRequested();
                File.Move(partial, destination, true);
            }
            finally
            {
                // Runs after failure or cancellation; after a successful move the temporary file
                // no longer exists.
                if (File.Exists(partial))
                {
                    File.Delete(partial);
                }
            }
        }
    }

    /// <summary>
    /// Returns the paths of the previous installation's manifest, or an empty list when there is
    /// none. Any unsafe or protected entry rejects the whole manifest rather than being skipped.
    /// </summary>
    private static async Task<IReadOnlyList<string>> ReadPreviousManifestAsync(
        string root, CancellationToken cancellationToken)
    {
        var manifestPath = Path.Combine(root, ".melretra-update-manifest.json");
        EnsureNoReparsePoints(root, ".melretra-update-manifest.json");
        if (!File.Exists(manifestPath))
        {
            return [];
        }
        using var stream = File.OpenRead(manifestPath);
        var manifest = await JsonSerializer.DeserializeAsync<LauncherUpdateManifest>(
            stream, JsonOptions, cancellationToken).ConfigureAwait(false);
        if (manifest is null)
        {
            throw new InvalidDataException("The installed update manifest is invalid.");
        }
        var paths = new List<string>();
        foreach (var file in manifest.Files)
        {
            ValidateRelativePath(file.Path);
            if (IsProtected(file.Path))
            {
                throw new InvalidDataException("The installed manifest contains a protected path: " + file.Path);
            }
            paths.Add(file.Path);
        }
        return paths;
    }

    /// <summary>
    /// Walks the folder depth-first with an explicit stack and adds every file's root-relative path
    /// with "/" separators. Protected entries are skipped, including whole protected directories,
    /// which are never descended into.
    /// </summary>
    private static void EnumerateManagedFiles(
        string root, string folder, HashSet<string> managed, CancellationToken token)
    {
        var directory = ResolvePath(root, folder);
        EnsureNoReparsePoints(root, folder);
        if (!Directory.Exists(directory))
        {
            return;
        }
        var stack = new Stack<string>();
        stack.Push(directory);
        while (stack.TryPop(out var current))
        {
            token.ThrowIfCancellationRequested();
            foreach (var entry in Directory.EnumerateFileSystemEntries(current))
            {
                token.ThrowIfCancellationRequested();
                // On Windows, GetRelativePath returns backslashes; converting them makes the paths
                // comparable with Git and manifest paths.
                var relative = Path.GetRelativePath(root, entry).Replace('\\', '/');
                if (IsProtected(relative))
                {
                    continue;
                }
                var attributes = File.GetAttributes(entry);
                // A link anywhere in the tree aborts the enumeration instead of being followed or
                // skipped.
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                {
                    throw new IOException("A symbolic link or junction is present in the installation: " +
                                          Path.GetRelativePath(root, entry));
                }
                if ((attributes & FileAttributes.Directory) != 0)
                {
                    stack.Push(entry);
                    continue;
                }
                managed.Add(relative);
            }
        }
    }

    /// <summary>
    /// Checks that a plan is internally consistent before any file is touched. File paths are
    /// unique, not protected, and have 40-hex-digit SHAs and sizes of at least -1. Each non-deleted
    /// change matches a file of the same size, and every file and change has a baseline entry.
    /// </summary>
    private static void ValidatePlan(LauncherUpdatePlan plan)
    {
        LauncherUpdateWorkspace.Validate(plan.InstallationRoot, plan.WorkspaceRoot);
        // A SHA-1 in hex is 40 digits, so any other length or a non-hex character is rejected.
        if (plan.CommitSha.Length != 40 || !plan.CommitSha.All(Uri.IsHexDigit))
        {
            throw new InvalidDataException("The update snapshot identifier is invalid.");
        }
        var files = new Dictionary<string, LauncherUpdateFile>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in plan.Files)
        {
            ValidateRelativePath(file.Path);
            if (IsProtected(file.Path) || file.Size < -1 || file.Sha.Length != 40 ||
                !file.Sha.All(Uri.IsHexDigit) || !files.TryAdd(file.Path, file))
            {
                throw new InvalidDataException("Invalid file in the update plan: " + file.Path);
            }
        }
        var changes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var change in plan.Changes)
        {
            ValidateRelativePath(change.Path);
            if (IsProtected(change.Path) || !changes.Add(change.Path) || !Enum.IsDefined(change.Kind))
            {
                throw new InvalidDataException("Invalid change in the update plan: " + change.Path);
            }
            if (change.Kind != LauncherUpdateChangeKind.Deleted &&
                (!files.TryGetValue(change.Path, out var file) || file.Size != change.Size))
            {
                throw new InvalidDataException("Missing file in the update plan: " + change.Path);
            }
        }
        // A size of -1 is tolerated only on changed files, because the download resolves those
        // from the verified blobs.
        if (files.Values.Any(file => file.Size < 0 && !changes.Contains(file.Path)))
        {
            throw new InvalidDataException("An unchanged file has an unresolved size in the update plan.");
        }
        var originals = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var original in plan.OriginalFiles)
        {
            ValidateRelativePath(original.Path);
            // A baseline entry for an existing file needs a real SHA; for an absent file the SHA
            // is not checked, matching the empty one the check writes.
            if (IsProtected(original.Path) || !originals.Add(original.Path) || original.Size < 0 ||
                (original.Exists && (original.Sha.Length != 40 || !original.Sha.All(Uri.IsHexDigit))))
            {
                throw new InvalidDataException("Invalid original file in the update plan: " + original.Path);
            }
        }
        // Without a baseline entry the download could not tell whether that path changed since the
        // check.
        if (files.Keys.Concat(changes).Any(path => !originals.Contains(path)))
        {
            throw new InvalidDataException("The update plan is missing the local preview baseline. Check for updates again.");
        }
    }

    /// <summary>
    /// Computes the Git blob id: SHA-1 over the header "blob &lt;length&gt;\0" followed by the
    /// content, so a 5-byte file is hashed with the header "blob 5\0" before its bytes. The result
    /// is lowercase hex, matching the SHAs the snapshot reports.
    /// </summary>
    internal static async Task<string> HashFileAsync(string path, CancellationToken cancellationToken)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
        hash.AppendData(Encoding.ASCII.GetBytes("blob " +
            stream.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\0"));
        var buffer = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(buffer, cancellationToken)
            .ConfigureAwait(false)) != 0)
        {
            hash.AppendData(buffer, 0, read);
        }
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    /// <summary>
    /// A path is protected when its first segment is "Cache" or "Projects", when
    /// GitHubPackageManager.IsManagedPath accepts it, or when any segment is in ProtectedRoots.
    /// </summary>
    private static bool IsProtected(string path)
    {
        var parts = path.Split('/');
        return parts[0].Equals("Cache", StringComparison.OrdinalIgnoreCase) ||
               GitHubPackageManager.IsManagedPath(path) || parts[0].Equals("Projects", StringComparison.OrdinalIgnoreCase) ||
               parts.Any(ProtectedRoots.Contains);
    }

    /// <summary>
    /// Accepts only relative "/"-separated paths whose every segment is a plain file name on
    /// Windows. Empty segments, so leading, trailing or doubled slashes, are rejected, as are "."
    /// and "..", trailing dots or spaces, invalid file name characters, and reserved device names.
    /// </summary>
    internal static void ValidateRelativePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || Path.IsPathRooted(path) || path.Contains('\\') ||
            path.Contains(':') || path.Any(char.IsControl))
        {
            throw new InvalidDataException("Unsafe update path: " + path);
        }
        foreach (var part in path.Split('/'))
        {
            // Device names are matched on the text before the first dot, so "nul.txt" and
            // "COM1.log" are rejected while "COM10" is allowed because its base is five characters
            // long.
            var baseName = part.Split('.')[0];
            if (part is "" or "." or ".." || part.EndsWith('.') || part.EndsWith(' ') ||
                          part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                          baseName.Equals("CON", StringComparison.OrdinalIgnoreCase) ||
                          baseName.Equals("PRN", StringComparison.OrdinalIgnoreCase) ||
                          baseName.Equals("AUX", StringComparison.OrdinalIgnoreCase) ||
                          baseName.Equals("NUL", StringComparison.OrdinalIgnoreCase) ||
                          (baseName.Length == 4 && (baseName.StartsWith("COM", StringComparison.OrdinalIgnoreCase) ||
                                                     baseName.StartsWith("LPT", StringComparison.OrdinalIgnoreCase)) &&
                           char.IsAsciiDigit(baseName[3])))
            {
                throw new InvalidDataException("Unsafe update path: " + path);
            }
        }
    }

    /// <summary>
    /// Validates the path again, then maps it under the root and rejects any result that leaves the
    /// root or is the root itself.
    /// </summary>
    internal static string ResolvePath(string root, string relative)
    {
        ValidateRelativePath(relative);
        var combined = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!IsInside(root, combined) ||
            combined.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The update path escapes the installation: " + relative);
        }
        return combined;
    }

    /// <summary>
    /// Appending a separator before the prefix test keeps "/a/Engine" from counting as inside
    /// "/a/Eng".
    /// </summary>
    private static bool IsInside(string root, string path)
    {
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        path = Path.GetFullPath(path);
        return path.Equals(root, StringComparison.OrdinalIgnoreCase) ||
               path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Rejects a link or junction at the root, at any of its ancestors up to the drive root, or at
    /// any existing segment of the relative path. Segments that do not exist yet are skipped, so
    /// only what is on disk now is checked.
    /// </summary>
    internal static void EnsureNoReparsePoints(string root, string relative)
    {
        var current = Path.GetFullPath(root);
        for (var info = new DirectoryInfo(current); info is not null; info = info.Parent)
        {
            if (info.Exists && (info.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("The update directory cannot contain a symbolic link or junction: " +
                                      info.FullName);
            }
        }
        if (relative.Length == 0)
        {
            return;
        }
        ValidateRelativePath(relative);
        foreach (var part in relative.Split('/'))
        {
            current = Path.Combine(current, part);
            if ((Directory.Exists(current) || File.Exists(current)) &&
                (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("An update path contains a symbolic link or junction: " + relative);
            }
        }
    }

    /// <summary>
    /// Setting the flag under the lock means a check that has not yet stored its snapshot will see
    /// it and dispose that snapshot itself.
    /// </summary>
    public void Dispose()
    {
        lock (_snapshotGate)
        {
            _disposed = true;
            var snapshot = Interlocked.Exchange(ref _previewSnapshot, null);
            snapshot?.Dispose();
        }
    }

    /// <summary>
    /// After this call the next download opens its own snapshot at the plan's commit when it needs
    /// Git files.
    /// </summary>
    internal void ClearPreview()
    {
        lock (_snapshotGate)
        {
            // The preview is taken atomically under the lock, so neither a check that is storing
            // its snapshot nor a download taking it can race with this call.
            Interlocked.Exchange(ref _previewSnapshot, null)?.Dispose();
        }
    }
}
