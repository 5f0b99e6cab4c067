/*
 * Chooses, creates and checks the private working directories that hub update downloads use under
 * the installation's Temp/HubUpdates folder. GetOrCreate holds a selection lock while it looks for
 * a workspace, so concurrent callers choose one at a time. It first reuses a workspace whose
 * snapshot records the same installation root and commit, then adopts an unclaimed download
 * without a snapshot, and otherwise creates a directory named from a hash. Every path is passed
 * through Validate and a reparse-point walk before it is used, and busy checks rely on the pending
 * marker and the install lock file at the installation root.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MelreTra.Launcher;

internal static class LauncherUpdateWorkspace
{
    private const string SnapshotFileName = "download-snapshot.json";

    internal static string Create(string installationRoot)
    {
        // The random GUID in "N" format is the directory name shape that Validate requires for
        // workspaces inside the installation.
        var workspace = Path.Combine(installationRoot, "Temp", "HubUpdates", Guid.NewGuid().ToString("N"));
        Validate(installationRoot, workspace);
        return Path.GetFullPath(workspace);
    }

    internal static string GetOrCreate(string installationRoot, string commitSha)
    {
        var normalizedInstallationRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installationRoot));
        // A commit SHA must be exactly 40 hex characters, and it is lowercased so that stored
        // snapshots compare consistently.
        if (commitSha.Length != 40 || commitSha.Any(character => !Uri.IsHexDigit(character)))
            throw new InvalidDataException("The update snapshot must have a valid commit SHA.");
        commitSha = commitSha.ToLowerInvariant();
        var identity = new DownloadSnapshot(normalizedInstallationRoot, commitSha);
        var directory = Path.Combine(normalizedInstallationRoot, "Temp", "HubUpdates");
        EnsureNoReparsePoints(directory);
        Directory.CreateDirectory(directory);
        var selectionLock = Path.Combine(directory, ".workspace-selection.lock");
        EnsureNoReparsePoints(selectionLock);

        // This lock is held until the method returns, so a second caller waits or fails here
        // instead of choosing the same workspace.
        using var selection = OpenExclusiveLock(selectionLock);

        // Only GUID-named directories are considered, newest write time first, so the most
        // recently used match wins.
        var workspaces = Directory.EnumerateDirectories(directory)
            .Where(path => Guid.TryParseExact(Path.GetFileName(path), "N", out _))
            .OrderByDescending(Directory.GetLastWriteTimeUtc)
            .ToArray();
        foreach (var workspace in workspaces)
        {
            Validate(normalizedInstallationRoot, workspace);
            var snapshotPath = Path.Combine(workspace, SnapshotFileName);
            EnsureNoReparsePoints(snapshotPath);
            // A workspace without a snapshot is left for the adoption pass below.
            if (!File.Exists(snapshotPath)) continue;
            try
            {
                var saved = JsonSerializer.Deserialize<DownloadSnapshot>(File.ReadAllText(snapshotPath));
                if (saved is not null
                    && string.Equals(saved.CommitSha, commitSha, StringComparison.OrdinalIgnoreCase)
                    && Path.TrimEndingDirectorySeparator(Path.GetFullPath(saved.InstallationRoot))
                        .Equals(normalizedInstallationRoot, StringComparison.OrdinalIgnoreCase))
                    return workspace;
            }
            catch (Exception exception) when (exception is IOException or JsonException or ArgumentException or NotSupportedException) { }
        }

        foreach (var workspace in workspaces)
        {
            // Adoption needs a workspace with no snapshot, no plan, journal, recovery, backup or
            // installer marker, and a staging or partial folder.
            if (File.Exists(Path.Combine(workspace, SnapshotFileName)) || !IsUnclaimedDownload(workspace)) continue;
            try
            {
                // If another process holds this workspace's download lock, the IOException moves
                // the search on to the next candidate.
                using var workspaceLock = AcquireDownloadLock(normalizedInstallationRoot, workspace);
                WriteSnapshot(workspace, identity);
                return workspace;
            }
            catch (IOException) { }
        }

        // The first 16 bytes of the SHA-256 give 32 lowercase hex characters, which parse as an
        // "N" GUID, so Validate accepts the name and later enumerations include it. The root is
        // uppercased first, so differently cased spellings of one root give the same directory.
        var digest = Convert.ToHexStringLower(
            SHA256.HashData(Encoding.UTF8.GetBytes(normalizedInstallationRoot.ToUpperInvariant() + "\n" + commitSha)).AsSpan(0, 16).ToArray());
        var created = Path.Combine(directory, digest);
        Validate(normalizedInstallationRoot, created);
        Directory.CreateDirectory(created);
        WriteSnapshot(created, identity);
        return created;
    }

    /// <summary>
    /// The caller owns the returned stream, and the lock lasts until it is disposed.
    /// </summary>
    internal static FileStream AcquireDownloadLock(string installationRoot, string workspaceRoot)
    {
        Validate(installationRoot, workspaceRoot);
        Directory.CreateDirectory(workspaceRoot);
        var path = Path.Combine(workspaceRoot, "download.lock");
        EnsureNoReparsePoints(path);
        return OpenExclusiveLock(path);
    }

    /// <summary>
    /// Throws when a pending marker exists or when the install lock file exists but cannot be
    /// opened exclusively. A missing lock file or directory means no installation is running.
    /// </summary>
    internal static void ThrowIfInstallationBusy(string installationRoot)
    {
        var normalizedRoot = Path.GetFullPath(installationRoot);
        var pending = Path.Combine(normalizedRoot, ".melretra-update-pending.json");
        var installLock = Path.Combine(normalizedRoot, ".melretra-update.lock");
        EnsureNoReparsePoints(normalizedRoot);
        EnsureNoReparsePoints(pending);
        EnsureNoReparsePoints(installLock);
        if (File.Exists(pending))
            throw new IOException("An update installation is already in progress. Finish it before resuming downloads.");
        try
        {
            using var _ = new FileStream(installLock, FileMode.Open, FileAccess.Read, FileShare.None);
        }
        catch (FileNotFoundException) { }
        catch (DirectoryNotFoundException) { }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new IOException("An update installation is already in progress. Finish it before resuming downloads.", exception);
        }
        // The marker is checked again after the probe, so a pending file written while the lock
        // was probed is still reported.
        if (File.Exists(pending))
            throw new IOException("An update installation is already in progress. Finish it before resuming downloads.");
    }

    /// <summary>
    /// A download counts as retained when staging or partial holds at least one entry.
    /// </summary>
    internal static bool HasRetainedDownload(LauncherUpdatePlan plan)
    {
        Validate(plan.InstallationRoot, plan.WorkspaceRoot);
        foreach (var name in new[] { "staging", "partial" })
        {
            var path = Path.Combine(plan.WorkspaceRoot, name);
            EnsureNoReparsePoints(path);
            if (Directory.Exists(path) && Directory.EnumerateFileSystemEntries(path).Any()) return true;
        }
        return false;
    }

    private static bool IsUnclaimedDownload(string path) =>
        !new[] { "update-plan.json", "update-plan.json.part", "install-journal.json", "RECOVERY.txt", "backup", "installer" }
            .Any(name => File.Exists(Path.Combine(path, name)) || Directory.Exists(Path.Combine(path, name)))
        && (Directory.Exists(Path.Combine(path, "staging")) || Directory.Exists(Path.Combine(path, "partial")));

    /// <summary>
    /// FileShare.None makes the open fail while another handle to the file is open.
    /// </summary>
    private static FileStream OpenExclusiveLock(string path) =>
        new(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);

    private static void WriteSnapshot(string workspace, DownloadSnapshot identity)
    {
        var snapshot = Path.Combine(workspace, SnapshotFileName);
        var temporary = snapshot + ".part";
        EnsureNoReparsePoints(snapshot);
        EnsureNoReparsePoints(temporary);
        // The JSON goes to a .part file first and is then moved over the snapshot, so the snapshot
        // is replaced by a completed write instead of being written in place.
        File.WriteAllText(temporary, JsonSerializer.Serialize(identity));
        File.Move(temporary, snapshot, true);
    }

    /// <summary>
    /// A workspace inside the installation must be a direct GUID-named child of Temp/HubUpdates. A
    /// workspace outside it must not contain the installation. In both cases, neither path nor any
    /// of its ancestors may be a reparse point.
    /// </summary>
    internal static void Validate(string installationRoot, string workspaceRoot)
    {
        if (string.IsNullOrWhiteSpace(installationRoot) || string.IsNullOrWhiteSpace(workspaceRoot)
            || !Path.IsPathFullyQualified(installationRoot) || !Path.IsPathFullyQualified(workspaceRoot))
            throw new InvalidDataException("The installation and workspace must be absolute paths.");
        var installation = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installationRoot));
        var workspace = Path.TrimEndingDirectorySeparator(Path.GetFullPath(workspaceRoot));
        if (IsWithin(installation, workspace))
        {
            var expectedParent = Path.Combine(installation, "Temp", "HubUpdates");
            if (!string.Equals(Path.GetDirectoryName(workspace), expectedParent, StringComparison.OrdinalIgnoreCase)
                || !Guid.TryParseExact(Path.GetFileName(workspace), "N", out _))
                throw new InvalidDataException("The update workspace must be a unique directory under this Hub's Temp/HubUpdates folder.");
        }
        else if (IsWithin(workspace, installation))
            throw new InvalidDataException("The update workspace cannot contain the installation directory.");
        EnsureNoReparsePoints(installation);
        EnsureNoReparsePoints(workspace);
    }

    /// <summary>
    /// The appended separator stops a root of C:\App from matching C:\App2, while C:\App\Temp still
    /// matches.
    /// </summary>
    private static bool IsWithin(string root, string path) =>
        path.Equals(root, StringComparison.OrdinalIgnoreCase)
        || path.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Walks from the path up through each parent until GetDirectoryName runs out, checking every
    /// component that exists, so a link higher up the tree is rejected as well.
    /// </summary>
    private static void EnsureNoReparsePoints(string path)
    {
        for (var current = path; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            if ((File.Exists(current) || Directory.Exists(current))
                && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException($"Refusing to follow a symbolic link or junction: {current}");
        }
    }

    /// <summary>
    /// Serialized as the snapshot file, and it identifies which installation root and commit a
    /// workspace belongs to.
    /// </summary>
    private sealed record DownloadSnapshot(string InstallationRoot, string CommitSha);
}
