/*
 * Builds a local view of one commit of a remote Git repository inside a fresh folder under the
 * installation's Temp\HubGit directory. OpenAsync initialises an empty repository, reads the
 * remote's branches and tags with ls-remote, and picks a reference, which can also come from a
 * tree path whose branch name itself holds slashes. It then does a shallow, blob-less fetch of
 * that commit and lists its files. Only regular files with names unique regardless of case are
 * accepted. Every git command goes through the snapshot's RunAsync, and on any failure the
 * snapshot is disposed before the exception is rethrown.
 */
namespace MelreTra.Launcher;

/// <summary>
/// OpenAsync creates these with Size -1, since no blob has been downloaded when the listing is
/// built.
/// </summary>
internal sealed record GitRepositoryFile(string Path, string Sha, long Size);
/// <summary>
/// Deriving from IOException lets callers that catch IOException also catch lookup failures;
/// malformed git output is reported with InvalidDataException instead.
/// </summary>
internal sealed class GitRepositoryException(string message) : IOException(message);
internal sealed record GitCommandPolicy(TimeSpan MetadataTimeout, TimeSpan TransferTimeout, TimeSpan RetryDelay)
{
    /// <summary>
    /// 30 seconds for metadata commands, 3 minutes for transfers and a 1 second pause between
    /// retries.
    /// </summary>
    internal static GitCommandPolicy Default { get; } = new(
        TimeSpan.FromSeconds(30),
        TimeSpan.FromMinutes(3),
        TimeSpan.FromSeconds(1));
}

internal sealed class GitRepositoryClient(Func<string, string>? remoteResolver = null,
    GitCommandPolicy? policy = null)
{
    private readonly Func<string, string>? _remoteResolver = remoteResolver;
    /// <summary>
    /// Passed to every snapshot unchanged and may be null.
    /// </summary>
    private readonly GitCommandPolicy? _policy = policy;
    internal async Task<GitRepositorySnapshot> OpenAsync(string repositoryUrl,
        string reference, string directory, IProgress<string> progress,
        CancellationToken token, string? installationRoot = null, string treePath = "",
        bool metadataOnly = false)
    {
        // With no installation root given, the default root is resolved; the Temp\HubGit folder is
        // checked for reparse points before anything is created in it.
        string temp = Path.Combine(installationRoot ?? LauncherInstallationPaths.ResolveRoot(null), "Temp", "HubGit");
        LauncherUpdateService.EnsureNoReparsePoints(temp, "");
        // The "N" format yields 32 hex digits without dashes, so each call gets its own working
        // folder.
        GitRepositorySnapshot snapshot = new(Path.Combine(temp, Guid.NewGuid().ToString("N")),
            progress, _policy);
        Directory.CreateDirectory(snapshot.Root);
        // Maps each ref name reported by ls-remote to its commit id, compared case-sensitively
        // like Git refs.
        Dictionary<string, string> names = new(StringComparer.Ordinal);
        try
        {
            string remote = _remoteResolver?.Invoke(repositoryUrl) ?? repositoryUrl;
            snapshot.Remote = Uri.TryCreate(remote, UriKind.Absolute, out Uri? remoteUri) ? remoteUri : null;
            // SHA-1 object format keeps every id at 40 hex digits, which Sha relies on.
            await snapshot.RunAsync(["init", "--quiet", "--object-format=sha1"], token);
            string info = Path.Combine(snapshot.Root, ".git", "info");
            Directory.CreateDirectory(info);
            // Turning off text conversion, filters, ident and encoding keeps checked-out bytes
            // identical to the stored blobs.
            await File.WriteAllTextAsync(Path.Combine(info, "attributes"),
                "* -text -filter -ident -working-tree-encoding\n", token);
            progress.Report("Reading Git references");
            string listed = await snapshot.RunAsync(["ls-remote", "--symref", "--",
                remote, "HEAD", "refs/heads/*", "refs/tags/*"], token);
            string defaultBranch = "";
            foreach (string row in listed.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(static row => row.Trim()).Where(static row => row.Length > 0))
            {
                string[] cells = row.Split('\t');
                if (cells.Length != 2) continue;
                // For "ref: refs/heads/main\tHEAD", the 16-character prefix is cut off, leaving
                // defaultBranch "main"; ordinary rows such as "<sha>\trefs/heads/main" fill names.
                if (cells[0].StartsWith("ref: refs/heads/", StringComparison.Ordinal) && cells[1] == "HEAD")
                    defaultBranch = cells[0][16..];
                else if (Sha(cells[0])) names[cells[1]] = cells[0];
            }
            // Branch names may contain slashes, so the longest prefix that resolves wins: for
            // "feature/x/docs" with a branch "feature/x", reference becomes "feature/x" and
            // directory "docs".
            if (treePath.Length > 0 && reference.Length == 0)
            {
                string[] parts = treePath.Split('/');
                for (int count = parts.Length; count > 0; --count)
                {
                    string candidate = string.Join('/', parts.Take(count));
                    if (Resolve(candidate) is null) continue;
                    reference = candidate;
                    if (directory.Length == 0) directory = string.Join('/', parts.Skip(count));
                    break;
                }
                if (reference.Length == 0)
                    throw new GitRepositoryException("The branch in the GitHub URL was not found.");
            }
            else
            {
                if (reference.Length == 0) reference = defaultBranch;
                if (treePath.Length > 0 && directory.Length == 0)
                {
                    // With reference "main" and treePath "main/src", directory becomes "src".
                    if (treePath == reference) directory = "";
                    else if (treePath.StartsWith(reference + "/", StringComparison.Ordinal))
                        directory = treePath[(reference.Length + 1)..];
                    else throw new GitRepositoryException("The Git revision does not match the GitHub tree URL.");
                }
            }
            // If no reference was given and the remote reported no symbolic HEAD, the commit id
            // listed for HEAD is used.
            string? selected = Resolve(reference) ??
                (reference.Length == 0 ? names.GetValueOrDefault("HEAD") : null) ??
                throw new GitRepositoryException("The Git branch, tag or commit was not found.");
            string sha = selected;
            if (directory.Length > 0) LauncherUpdateService.ValidateRelativePath(directory);
            await snapshot.RunAsync(["remote", "add", "origin", remote], token);
            progress.Report("Fetching Git repository");
            // Depth 1 with blob:none downloads only the commit and trees; file contents are
            // fetched later, if at all.
            await snapshot.RunAsync(["fetch", "--depth=1", "--no-tags", "--filter=blob:none", "--progress", "origin", sha], token);
            // The ^{commit} suffix peels an annotated tag down to its commit.
            snapshot.Commit = (await snapshot.RunAsync(["rev-parse", "FETCH_HEAD^{commit}"], token)).Trim();
            if (!Sha(snapshot.Commit)) throw new InvalidDataException("Invalid Git commit identifier.");
            snapshot.Reference = reference;
            snapshot.Directory = directory;
            // "<commit>:<directory>" names the subdirectory's tree object, so an absent directory
            // fails here.
            snapshot.Tree = (await snapshot.RunAsync(["rev-parse", directory.Length == 0
                ? snapshot.Commit + "^{tree}" : snapshot.Commit + ":" + directory], token)).Trim();
            if (!Sha(snapshot.Tree)) throw new InvalidDataException("Invalid Git directory identifier.");
            // NUL-separated output avoids quoting of unusual names; each record reads "<mode>
            // <type> <sha>\t<path>" with paths relative to the repository root.
            string output = await snapshot.RunAsync(["ls-tree", "-rz", "--full-tree",
                snapshot.Commit, "--", directory.Length == 0 ? "." : directory + "/"], token);
            List<(string Path, string Sha)> files = [];
            HashSet<string> folded = new(StringComparer.OrdinalIgnoreCase);
            foreach (string record in output.Split('\0', StringSplitOptions.RemoveEmptyEntries))
            {
                int tab = record.IndexOf('\t');
                if (tab < 0) throw new InvalidDataException("Invalid Git file listing.");
                string[] fields = record[..tab].Split(' ');
                string path = record[(tab + 1)..];
                LauncherUpdateService.ValidateRelativePath(path);
                // Modes 100644 and 100755 are regular files; symbolic links and submodules have
                // other modes or types and are rejected.
                if (fields.Length != 3 || fields[0] is not ("100644" or "100755") ||
                    fields[1] != "blob" || !Sha(fields[2])) throw new InvalidDataException(
                        "Git sources cannot contain symbolic links or submodules: " + path);
                // The case-insensitive set rejects pairs such as "A.txt" and "a.txt" that would
                // collide on Windows.
                if (!folded.Add(path)) throw new InvalidDataException("Duplicate Windows path in Git source: " + path);
                files.Add((path, fields[2]));
            }
            if (files.Count == 0) throw new GitRepositoryException("The selected Git directory is empty or was not found.");
            snapshot.Files = files.Select(entry => new GitRepositoryFile(entry.Item1, entry.Item2, -1)).ToArray();
            snapshot.Message = (await snapshot.RunAsync(["log", "-1", "--format=%B", snapshot.Commit], token)).Trim();
            // With metadataOnly set, the snapshot keeps the listing but no file contents are
            // fetched.
            if (!metadataOnly) await snapshot.FetchFilesAsync(snapshot.Files.Select(file => file.Path), token);
            return snapshot;
        }
        catch
        {
            snapshot.Dispose();
            throw;
        }
        // Tries a branch first, then a tag's peeled commit (the "^{}" entry of an annotated tag),
        // then the tag itself, and finally accepts the name as a raw 40-digit commit id.
        string? Resolve(string name)
        {
            string? value = names.GetValueOrDefault("refs/heads/" + name) ??
                names.GetValueOrDefault("refs/tags/" + name + "^{}") ??
                names.GetValueOrDefault("refs/tags/" + name);
            if (value is not null) return value;
            if (!Sha(name)) return null;
            return name;
        }
    }
    /// <summary>
    /// Accepts exactly 40 hex digits in either letter case.
    /// </summary>
    private static bool Sha(string value) => value.Length == 40 && value.All(Uri.IsHexDigit);
}
