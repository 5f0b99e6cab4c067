/*
 * Applies an update plan to an installation folder and reports each step through an IProgress of
 * LauncherUpdateProgress records. The caller turns each record's Stage string into text.
 * InstallAsync holds an exclusive lock file in the installation root and writes a pending marker.
 * It then either replays an existing install journal (recovery) or verifies the staged files,
 * backs up what will be replaced, writes the journal, installs, re-verifies and writes the update
 * manifest. Restore reads that same journal and serves both the recovery path and the rollback
 * after a failed install.
 */
using System.Diagnostics;
using System.Text.Json;

namespace MelreTra.Launcher;

/// <summary>
/// Completed and Total are counts shown as "Completed / Total", and Percent runs from 0 to 100. A
/// null Percent means no measurable progress.
/// </summary>
internal sealed record LauncherUpdateProgress(
    string Stage,
    string Message,
    long Completed = 0,
    long Total = 0,
    double? Percent = null,
    string? FilePath = null,
    string? Status = null);

/// <summary>
/// A negative Size tells MatchesAsync to skip the length check. Sha is compared ignoring case.
/// </summary>
internal sealed record LauncherUpdateFile(string Path, string Sha, long Size);

internal sealed record LauncherUpdateChange(
    string Path,
    LauncherUpdateChangeKind Kind,
    long Size = 0);

internal sealed record LauncherUpdateLocalFile(
    string Path,
    bool Exists,
    string? Sha,
    long Size);

/// <summary>
/// Installs a downloaded update plan over the installation: waits for the Hub that started it,
/// verifies the staged files, backs up what they replace, installs, verifies the result, restarts
/// the Hub and cleans up. Any failure after the backup restores the previous files.
/// </summary>
internal static class LauncherUpdateInstaller
{
    /// <summary>
    /// This marker stays in the root if the process stops mid-install. It is deleted after success
    /// or after a rollback that succeeded.
    /// </summary>
    private const string PendingFileName = ".melretra-update-pending.json";
    private const string LockFileName = ".melretra-update.lock";

    /// <summary>
    /// With recoveryOnly set, no staged file is read; only an existing journal is replayed before
    /// the normal cleanup and restart.
    /// </summary>
    internal static async Task InstallAsync(
        LauncherUpdatePlan plan,
        IProgress<LauncherUpdateProgress> progress,
        CancellationToken cancellationToken,
        bool waitForOwningProcess,
        bool stagePreverifiedPackage,
        bool recoveryOnly)
    {
        // Validate runs on the normalized root before the lock or any other file in the
        // installation is touched.
        var root = Path.GetFullPath(plan.InstallationRoot);
        LauncherUpdateWorkspace.Validate(root, plan.WorkspaceRoot);
        var journalPath = Path.Combine(plan.WorkspaceRoot, "install-journal.json");
        var backupRoot = Path.Combine(plan.WorkspaceRoot, "backup");
        // The lock is held for the whole install, so a download or a second install sees the
        // installation as busy; the pending marker survives a crash and asks for recovery.
        using (var installLock = new FileStream(Path.Combine(root, LockFileName), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            // The marker records the plan path and is written before any wait, so even the waiting
            // phase leaves a trace.
            File.WriteAllText(Path.Combine(root, PendingFileName), JsonSerializer.Serialize(new { plan.PlanPath }));
            progress.Report(new LauncherUpdateProgress("closing", "Waiting for the Hub to close"));
            // A recorded process id of zero means there is no owner to wait for.
            if (waitForOwningProcess && plan.ParentProcessId != 0) await WaitForOwnerAsync(plan, cancellationToken).ConfigureAwait(false);
            if (recoveryOnly)
            {
                progress.Report(new LauncherUpdateProgress("rollback", "Restoring the previous installation"));
                // Without a journal the install stopped before it replaced anything.
                if (File.Exists(journalPath)) Restore(root, backupRoot, journalPath);
            }
            else
            {
                var changes = plan.Changes;
                // A change whose path has no entry in Files throws KeyNotFoundException below.
                // That happens during verification, before any backup or replacement.
                var files = plan.Files.ToDictionary(file => file.Path, StringComparer.OrdinalIgnoreCase);
                // A preverified package was verified when it was downloaded; it is verified once
                // more, since the staging folder may have changed since, before anything is replaced.
                var verified = 0;
                // Deleted changes have no staged file, so they are skipped here and in the
                // post-install check.
                foreach (var change in changes.Where(change => change.Kind != LauncherUpdateChangeKind.Deleted))
                {
                    var staged = LauncherUpdateService.ResolvePath(plan.StagingRoot, change.Path);
                    if (!await MatchesAsync(staged, files[change.Path], cancellationToken).ConfigureAwait(false))
                        throw new InvalidDataException("A downloaded update file is missing or damaged: " + change.Path);
                    // Percent is measured against every change, including deletions, so this stage
                    // can end below 100. For example, with 4 changes of which 1 is a deletion, it
                    // stops at 3/4 = 75%.
                    progress.Report(new LauncherUpdateProgress("verifying", change.Path, ++verified, changes.Count, 100d * verified / changes.Count, change.Path));
                }
                progress.Report(new LauncherUpdateProgress("backup", "Backing up installed files"));
                // The journal lists the paths that existed before the install; recovery restores
                // those from the backup and deletes every other changed path.
                var existing = changes.Select(change => change.Path)
                    .Where(path => File.Exists(LauncherUpdateService.ResolvePath(root, path))).ToArray();
                // A failure while copying backups escapes without rollback, because no installed
                // file has been replaced yet.
                foreach (var path in existing)
                    CopyFile(LauncherUpdateService.ResolvePath(root, path), LauncherUpdateService.ResolvePath(backupRoot, path));
                // The journal is written only after all backups exist, so Restore never sees an
                // "existing" path without its backup copy.
                File.WriteAllText(journalPath, JsonSerializer.Serialize(new InstallJournal(changes.Select(change => change.Path).ToArray(), existing)));
                try
                {
                    var installed = 0;
                    foreach (var change in changes)
                    {
                        // Cancellation is checked only between files. A cancel lands in the catch
                        // below and rolls back.
                        cancellationToken.ThrowIfCancellationRequested();
                        var target = LauncherUpdateService.ResolvePath(root, change.Path);
                        if (change.Kind == LauncherUpdateChangeKind.Deleted) File.Delete(target);
                        else CopyFile(LauncherUpdateService.ResolvePath(plan.StagingRoot, change.Path), target);
                        progress.Report(new LauncherUpdateProgress("installing", change.Path, ++installed, changes.Count, 100d * installed / changes.Count, change.Path));
                    }
                    progress.Report(new LauncherUpdateProgress("verifying-installed", "Verifying installed files"));
                    foreach (var change in changes.Where(change => change.Kind != LauncherUpdateChangeKind.Deleted))
                    {
                        if (!await MatchesAsync(LauncherUpdateService.ResolvePath(root, change.Path), files[change.Path], cancellationToken).ConfigureAwait(false))
                            throw new InvalidDataException("An installed update file does not match the update: " + change.Path);
                    }
                    // The manifest is written last inside the try, so a failure to write it also
                    // triggers the rollback.
                    File.WriteAllText(Path.Combine(root, LauncherUpdateManifest.FileName), JsonSerializer.Serialize(new LauncherUpdateManifest
                    {
                        CommitSha = plan.CommitSha,
                        EngineTreeSha = plan.EngineTreeSha,
                        Files = plan.Files
                    }));
                }
                catch (Exception failure)
                {
                    progress.Report(new LauncherUpdateProgress("rollback", "Restoring the previous installation"));
                    try
                    {
                        // Restore puts backed-up files back and deletes any changed path that did
                        // not exist before.
                        Restore(root, backupRoot, journalPath);
                    }
                    catch (Exception rollbackFailure)
                    {
                        // On a failed rollback, the full exception goes to RECOVERY.txt. The
                        // marker, journal and backup are left in place so recovery can run again.
                        File.WriteAllText(Path.Combine(plan.WorkspaceRoot, "RECOVERY.txt"), rollbackFailure.ToString());
                        throw new IOException(failure.Message + Environment.NewLine + "The previous installation could not be restored: " + rollbackFailure.Message, failure);
                    }
                    // After a successful rollback the marker is removed. The staging folder,
                    // backup and journal are kept.
                    File.Delete(Path.Combine(root, PendingFileName));
                    throw new IOException(failure.Message + Environment.NewLine + "The previous installation was restored.", failure);
                }
            }
            // Recovery-only runs reach this cleanup too, so their staging and backup folders are
            // deleted as well.
            progress.Report(new LauncherUpdateProgress("cleanup", "Removing completed update downloads"));
            foreach (var folder in new[] { plan.StagingRoot, backupRoot })
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            File.Delete(journalPath);
            File.Delete(Path.Combine(root, PendingFileName));
        }
        progress.Report(new LauncherUpdateProgress("restarting", "Starting the updated Hub"));
        // The Hub executable is preferred and the launcher is the fallback. If neither exists,
        // nothing is started, yet "completed" is still reported. The start happens after the lock
        // has been released.
        var hub = new[] { "MelreTra.Hub.exe", "MelreTra.Launcher.exe" }.Select(name => Path.Combine(root, name)).FirstOrDefault(File.Exists);
        if (hub is not null) Process.Start(new ProcessStartInfo(hub) { WorkingDirectory = root, UseShellExecute = false })?.Dispose();
        progress.Report(new LauncherUpdateProgress("completed", "Update complete", Percent: 100));
    }

    /// <summary>
    /// GetProcessById throws ArgumentException when no process has that id, which is treated as the
    /// owner having already closed.
    /// </summary>
    private static async Task WaitForOwnerAsync(LauncherUpdatePlan plan, CancellationToken cancellationToken)
    {
        Process owner;
        try
        {
            owner = Process.GetProcessById(plan.ParentProcessId);
        }
        catch (ArgumentException)
        {
            return;
        }
        using (owner)
        {
            // A process id can be reused; only the Hub with the recorded start time is waited for.
            if (owner.StartTime.ToUniversalTime().Ticks != plan.ParentProcessStartTimeUtcTicks) return;
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The caller's token is linked, so either the caller's cancel or two minutes ends the
            // wait.
            timeout.CancelAfter(TimeSpan.FromMinutes(2));
            try
            {
                await owner.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                throw new TimeoutException("The Hub did not close. Close every MelreTra window and retry.");
            }
        }
    }

    /// <summary>
    /// The cheap existence and length checks run first, so a wrong-sized file is rejected without
    /// being hashed.
    /// </summary>
    private static async Task<bool> MatchesAsync(string path, LauncherUpdateFile file, CancellationToken cancellationToken) =>
        File.Exists(path) && (file.Size < 0 || new FileInfo(path).Length == file.Size)
        && string.Equals(await LauncherUpdateService.HashFileAsync(path, cancellationToken).ConfigureAwait(false), file.Sha, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// For each changed path, a path listed in Existing is copied back from the backup, and any
    /// other path is deleted. For example, Changed ["a.dll","new.dll"] with Existing ["a.dll"]
    /// restores a.dll and removes new.dll.
    /// </summary>
    private static void Restore(string root, string backupRoot, string journalPath)
    {
        var journal = JsonSerializer.Deserialize<InstallJournal>(File.ReadAllText(journalPath))
            ?? throw new InvalidDataException("The install journal is empty.");
        foreach (var path in journal.Changed)
        {
            var target = LauncherUpdateService.ResolvePath(root, path);
            if (journal.Existing.Contains(path, StringComparer.OrdinalIgnoreCase))
                CopyFile(LauncherUpdateService.ResolvePath(backupRoot, path), target);
            else if (File.Exists(target)) File.Delete(target);
        }
    }

    /// <summary>
    /// Missing parent folders are created first, and an existing target is overwritten.
    /// </summary>
    private static void CopyFile(string source, string target)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Copy(source, target, true);
    }

    /// <summary>
    /// Changed lists every path in the plan, and Existing lists the subset that was present before
    /// the install.
    /// </summary>
    private sealed record InstallJournal(string[] Changed, string[] Existing);
}
