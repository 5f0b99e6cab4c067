/*
 * Runs the native Git executable as a child process for one snapshot directory, and writes
 * selected files from that snapshot to disk. FetchFilesAsync checks the requested paths against
 * Files and then calls RunAsync four times in order: a blob fetch fed object ids on stdin, an
 * index reset, an index rebuild from the selected entries, and a checkout. It then refreshes each
 * checked-out file's Size. RunAsync starts Git with fixed configuration and streams stdout and
 * stderr, pushing back an idle timer on every read. It retries a network command once on a
 * transient failure, and _sslBackend and _resolvedHost carry settings learned during a retry into
 * every later command of the same instance.
 */
using System.Diagnostics;
using System.Text;

namespace MelreTra.Launcher;

/// <summary>Lazy Git tree materialisation backed by the native Git code path.</summary>
internal sealed partial class GitRepositorySnapshot : IDisposable
{
    private readonly IProgress<string> _progress;
    private readonly GitCommandPolicy _policy;
    /// <summary>
    /// Assigned only during a retry for an HTTPS github.com remote. Once it holds a value, every
    /// later command of this instance receives it as http.curloptResolve, whatever its phase. While
    /// it stays null, a later retry can try resolving again.
    /// </summary>
    private string? _resolvedHost;
    /// <summary>
    /// Starts as schannel on Windows and as null elsewhere, which leaves Git's default backend in
    /// place. It switches to openssl once Git reports schannel as unsupported.
    /// </summary>
    private string? _sslBackend;

    public GitRepositorySnapshot(string root, IProgress<string> progress, GitCommandPolicy? policy = null)
    {
        _progress = progress;
        _policy = policy ?? GitCommandPolicy.Default;
        // The full path is the working directory of every Git process and the base for resolving
        // file paths.
        Root = Path.GetFullPath(root);
        // These stay empty until a caller assigns them. With Files empty, any non-empty request to
        // FetchFilesAsync throws.
        Commit = Tree = Reference = Directory = Message = "";
        Files = [];
        _sslBackend = OperatingSystem.IsWindows() ? "schannel" : null;
    }

    internal string Root { get; }
    internal string Commit { get; set; }
    internal string Tree { get; set; }
    internal string Reference { get; set; }
    internal string Directory { get; set; }
    internal string Message { get; set; }
    internal IReadOnlyList<GitRepositoryFile> Files { get; set; }
    internal Uri? Remote { get; set; }

    internal async Task FetchFilesAsync(IEnumerable<string> paths, CancellationToken token)
    {
        // Ordinal matching is case-sensitive, and duplicate requested paths collapse into one
        // entry.
        HashSet<string> requested = paths.ToHashSet(StringComparer.Ordinal);
        GitRepositoryFile[] selected = [.. Files.Where(file => requested.Contains(file.Path))];
        // A request for {"a","b"} where Files holds only "a" gives 1 selected against 2 requested,
        // so it throws before any Git call.
        if (selected.Length != requested.Count)
            throw new InvalidDataException("A requested file is outside the Git snapshot.");
        // An empty request returns here, so no Git process is started.
        if (selected.Length == 0)
            return;
        // Every selected path is checked before any Git process runs.
        foreach (GitRepositoryFile file in selected)
            LauncherUpdateService.EnsureNoReparsePoints(Root, file.Path);

        _progress.Report("Fetching Git file contents");
        // Object ids go to stdin one per line, with a trailing newline ending the last line.
        // Distinct sends shared content once. Because input is non-null, RunAsync labels this
        // phase as a file-content fetch.
        await RunAsync(
            ["fetch", "--no-tags", "--no-write-fetch-head", "--recurse-submodules=no",
                "--filter=blob:none", "--progress", "origin", "--stdin"],
            token,
            string.Join('\n', selected.Select(file => file.Sha).Distinct()) + "\n");
        // The index is emptied so that the next step leaves only the selected entries in it. The
        // checkout that follows then writes only those.
        await RunAsync(["read-tree", "--empty"], token);
        // With -z, each entry is "mode sha<TAB>path" ended by NUL. Every file is given mode
        // 100644, a regular non-executable file.
        await RunAsync(
            ["update-index", "-z", "--index-info"],
            token,
            string.Concat(selected.Select(file => "100644 " + file.Sha + "\t" + file.Path + "\0")));
        _progress.Report("Checking out Git files");
        // --force overwrites files already present in the work tree.
        await RunAsync(["checkout-index", "--all", "--force"], token);
        // Size is read back from disk after checkout. Entries that were not requested keep their
        // previous value.
        Files = [.. Files.Select(file => requested.Contains(file.Path)
            ? file with { Size = new FileInfo(LauncherUpdateService.ResolvePath(Root, file.Path)).Length }
            : file)];
    }

    internal async Task<string> RunAsync(string[] arguments, CancellationToken token, string? input = null)
    {
        // The phase label appears in diagnostics, heartbeat reports and the thrown exception. Any
        // other command is labelled with its own name.
        string phase = arguments[0] switch
        {
            "ls-remote" => "Reading Git references",
            "fetch" when input != null => "Fetching Git file contents",
            "fetch" => "Fetching Git repository",
            "checkout" or "checkout-index" => "Checking out Git files",
            _ => arguments[0],
        };
        // Only these three commands count as network commands, and only network commands are ever
        // retried.
        bool network = arguments[0] is "ls-remote" or "fetch" or "checkout";
        // This is the idle limit that applies after the first output arrives. ls-remote uses
        // MetadataTimeout, and every other command uses TransferTimeout.
        TimeSpan timeout = arguments[0] == "ls-remote" ? _policy.MetadataTimeout : _policy.TransferTimeout;

        // The loop ends only by returning output or by throwing. A network command gets at most
        // two attempts, and any other command gets one.
        for (int attempt = 1; ; attempt++)
        {
            token.ThrowIfCancellationRequested();
            Stopwatch elapsed = Stopwatch.StartNew();
            // This is the limit for the first output. For fetch, output must start within
            // MetadataTimeout, and after that each read allows TransferTimeout. Non-network
            // commands use the same value for both.
            TimeSpan response = network ? _policy.MetadataTimeout : timeout;
            GitRepositoryDiagnostics.Write(Root, $"Starting {phase}; attempt {attempt}; response timeout {response.TotalSeconds:F0} s; idle timeout {timeout.TotalSeconds:F0} s; TLS {_sslBackend ?? "default"}");

            ProcessStartInfo start = new()
            {
                FileName = GitExecutable(),
                WorkingDirectory = Root,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = input != null,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            // Each -c option applies to this invocation only. Together they point hooks at a
            // disabled-hooks folder under Root and turn off line-ending conversion and symlinks.
            // They also abort transfers slower than 1 byte/s for 45 s and turn off interactive
            // credential prompts.
            foreach (string value in new[]
            {
                "-c", "core.hooksPath=" + Path.Combine(Root, "disabled-hooks"),
                "-c", "core.autocrlf=false",
                "-c", "core.symlinks=false",
                "-c", "core.longpaths=true",
                "-c", "protocol.file.allow=always",
                "-c", "http.version=HTTP/1.1",
                "-c", "http.lowSpeedLimit=1",
                "-c", "http.lowSpeedTime=45",
                "-c", "http.sslVerify=true",
                "-c", "credential.interactive=never",
            }) start.ArgumentList.Add(value);
            if (_sslBackend != null)
            {
                start.ArgumentList.Add("-c");
                start.ArgumentList.Add("http.sslBackend=" + _sslBackend);
            }
            if (_resolvedHost != null)
            {
                start.ArgumentList.Add("-c");
                start.ArgumentList.Add("http.curloptResolve=" + _resolvedHost);
            }
            // The subcommand and its arguments come after all -c options, which Git requires to
            // precede the subcommand.
            foreach (string argument in arguments) start.ArgumentList.Add(argument);
            // Every inherited GIT_* variable is removed, matched case-insensitively, before the
            // fixed ones below are set. ToArray takes a snapshot so that removal does not modify
            // the key collection while it is being enumerated.
            foreach (string key in start.Environment.Keys.Where(key => key.StartsWith("GIT_", StringComparison.OrdinalIgnoreCase)).ToArray())
                start.Environment.Remove(key);
            start.Environment["GIT_TERMINAL_PROMPT"] = "0";
            start.Environment["GCM_INTERACTIVE"] = "never";
            start.Environment["GIT_LFS_SKIP_SMUDGE"] = "1";
            start.Environment["GIT_PROGRESS_DELAY"] = "0";

            using Process process = new() { StartInfo = start };
            // A Win32Exception from Start is reported as Git not being installed.
            try { process.Start(); }
            catch (System.ComponentModel.Win32Exception)
            { throw new GitRepositoryException("Git is not installed. Install Git for Windows and retry."); }
            using CancellationTokenSource idle = CancellationTokenSource.CreateLinkedTokenSource(token);
            using CancellationTokenSource heartbeatStop = new();
            // Holds the limit currently in force so that the exception can report it. It starts at
            // the response limit and switches to the idle limit on the first read.
            long idleTicks = response.Ticks;
            idle.CancelAfter(response);
            // Both drains call this on every read, restarting the cancellation timer with the full
            // idle limit.
            void Refresh()
            {
                Interlocked.Exchange(ref idleTicks, timeout.Ticks);
                idle.CancelAfter(timeout);
            }

            using CancellationTokenRegistration cancel = idle.Token.Register(() =>
            {
                // Either the idle timer or the caller's token kills the whole process tree. Errors
                // raised because the process has already exited are ignored.
                try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
                catch (Exception caught) when (caught is InvalidOperationException or System.ComponentModel.Win32Exception) { /* The process completed before cancellation. */ }
            });
            StringBuilder errors = new();
            // Redacts URL credentials from one line, then reports it and keeps it for the failure
            // detail. Once the kept text passes 8000 chars, only the newest 4000 remain: at 8100
            // chars, the first 4100 are dropped.
            void FlushNote(ref StringBuilder pending)
            {
                if (pending.Length == 0)
                    return;
                string note = GitRepositoryDiagnostics.Redact(pending.ToString());
                pending.Clear();
                _progress.Report("Git · " + note);
                errors.AppendLine(note);
                if (errors.Length > 8000)
                    errors.Remove(0, errors.Length - 4000);
            }
            // Reports elapsed whole seconds once a second. Only the cancellation caused by
            // heartbeatStop is swallowed.
            async Task HeartbeatAsync()
            {
                try
                {
                    while (true)
                    {
                        await Task.Delay(1000, heartbeatStop.Token).ConfigureAwait(false);
                        _progress.Report("Git · " + phase + " · " + elapsed.Elapsed.TotalSeconds.ToString("F0", System.Globalization.CultureInfo.InvariantCulture) + " s");
                    }
                }
                catch (OperationCanceledException) when (heartbeatStop.IsCancellationRequested)
                {
                    /* A normal exit stops the elapsed-time heartbeat. */
                }
            }
            // Splits stderr on both \n and \r, so Git's carriage-return progress updates become
            // separate notes. Each note is capped at 4000 chars, and empty lines are skipped by
            // FlushNote. The final flush emits a last line that has no line ending.
            async Task DrainErrorsAsync()
            {
                char[] buffer = new char[1024];
                StringBuilder pending = new();
                int read;
                while ((read = await process.StandardError.ReadAsync(buffer)) != 0)
                {
                    Refresh();
                    foreach (char value in buffer.AsSpan(0, read))
                    {
                        if (value is '\n' or '\r')
                        {
                            FlushNote(ref pending);
                            continue;
                        }
                        if (pending.Length < 4000)
                            pending.Append(value);
                    }
                }
                FlushNote(ref pending);
            }
            // Keeps all of stdout without a size cap, and counts as activity for the idle timer.
            async Task<string> DrainOutputAsync()
            {
                StringBuilder output = new();
                char[] buffer = new char[8192];
                int read;
                while ((read = await process.StandardOutput.ReadAsync(buffer)) != 0)
                {
                    Refresh();
                    output.Append(buffer, 0, read);
                }
                return output.ToString();
            }
            // Closing stdin after the write lets Git see the end of its input. A write failure is
            // ignored, and the exit code and idle state decide the outcome.
            async Task WriteInputAsync()
            {
                if (input == null)
                    return;
                try { await process.StandardInput.WriteAsync(input.AsMemory(), idle.Token).ConfigureAwait(false); }
                catch (Exception caught) when (caught is IOException or OperationCanceledException) { /* Native Git and cancellation own the failure. */ }
                finally { process.StandardInput.Close(); }
            }

            // All four tasks start before waiting for exit, so that neither output pipe fills up
            // and stalls Git.
            Task heartbeat = Task.Run(HeartbeatAsync);
            Task stderr = Task.Run(DrainErrorsAsync);
            Task<string> stdout = DrainOutputAsync();
            Task stdin = WriteInputAsync();
            await process.WaitForExitAsync().ConfigureAwait(false);
            await heartbeatStop.CancelAsync().ConfigureAwait(false);
            await heartbeat.ConfigureAwait(false);
            await Task.WhenAll(stderr, stdin).ConfigureAwait(false);
            string output = await stdout.ConfigureAwait(false);
            string detail = errors.ToString().Trim();
            GitRepositoryDiagnostics.Write(Root, $"Finished {phase}; attempt {attempt}; exit {process.ExitCode}; {elapsed.Elapsed.TotalSeconds:F1} s\n{detail}");

            // Caller cancellation surfaces as OperationCanceledException, even if the idle timer
            // also fired.
            token.ThrowIfCancellationRequested();
            // Success needs both exit code 0 and an idle timer that never fired. A process killed
            // on timeout fails whatever its exit code.
            if (!idle.IsCancellationRequested && process.ExitCode == 0)
                return output;
            bool transient = idle.IsCancellationRequested || IsTransient(detail);
            // Before the second attempt, at most one setting changes: either the SSL backend
            // switch or the DNS pin for github.com. Otherwise the retry only waits RetryDelay.
            if (network && transient && attempt < 2)
            {
                _progress.Report("Retrying Git transfer");
                if (_sslBackend == "schannel" && detail.Contains("Unsupported SSL backend", StringComparison.OrdinalIgnoreCase))
                    _sslBackend = "openssl";
                else if (Remote is { Scheme: "https", Host: "github.com", Port: 443 } && _resolvedHost == null)
                {
                    string? resolved = await GitHostResolution.TryResolveAsync(token).ConfigureAwait(false);
                    _resolvedHost = resolved;
                    GitRepositoryDiagnostics.Write(Root, resolved == null ? "Git DNS fallback unavailable" : "Retrying with a fresh GitHub DNS response: " + _resolvedHost);
                }
                await Task.Delay(_policy.RetryDelay, token).ConfigureAwait(false);
                continue;
            }
            // The reported timeout is the response limit if no output ever arrived, and the idle
            // limit otherwise.
            throw new GitCommandException(phase, idle.IsCancellationRequested, TimeSpan.FromTicks(Volatile.Read(ref idleTicks)), detail);
        }
    }

    /// <summary>
    /// Uses case-insensitive substring matching. For example, "fatal: unable to access ...: Could
    /// not resolve host" counts as transient.
    /// </summary>
    private static bool IsTransient(string detail)
        => new[] { "timed out", "Timeout", "Connection was reset", "connection reset", "Could not resolve host", "Failed to connect", "SSL", "TLS", "early EOF", "RPC failed", "HTTP 408", "HTTP 429", "error: 500", "error: 502", "error: 503", "error: 504" }
           .Any(value => detail.Contains(value, StringComparison.OrdinalIgnoreCase));


    /// <summary>
    /// Returns the first git.exe found under the three folders, in order. Otherwise it returns
    /// "git", which the process start looks up on the search path.
    /// </summary>
    private static string GitExecutable()
    {
        foreach (string folder in new[]
        {
            Path.Combine(LauncherInstallationPaths.ResolveRoot(), "Tools", "Git"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Git"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Git"),
        })
        {
            string candidate = Path.Combine(folder, "cmd", "git.exe");
            if (File.Exists(candidate))
                return candidate;
        }
        return "git";
    }


    /// <summary>
    /// Recurses only into real directories. A directory that is a reparse point is removed as a
    /// single entry, without entering its target. ReadOnly is cleared before every delete, and the
    /// directory itself is deleted last.
    /// </summary>
    internal static void DeleteDirectoryNative(string directory)
    {
        foreach (string child in System.IO.Directory.EnumerateFileSystemEntries(directory))
        {
            FileAttributes attributes = File.GetAttributes(child);
            if ((attributes & FileAttributes.Directory) != 0 && (attributes & FileAttributes.ReparsePoint) == 0)
                DeleteDirectoryNative(child);
            else
            {
                File.SetAttributes(child, attributes & ~FileAttributes.ReadOnly);
                if ((attributes & FileAttributes.Directory) != 0) System.IO.Directory.Delete(child);
                else File.Delete(child);
            }
        }
        File.SetAttributes(directory, File.GetAttributes(directory) & ~FileAttributes.ReadOnly);
        System.IO.Directory.Delete(directory);
    }
}

internal sealed partial class GitCommandException : IOException
{
    internal string Phase { get; }
    internal bool TimedOut { get; }
    internal TimeSpan Timeout { get; }
    internal string Detail { get; }
}
