using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelreTra.Launcher.Tests;

/// <summary>One Hub installation root per test run, set before the Hub reads its paths.</summary>
internal static class HubFixture
{
    internal static string Root { get; private set; } = string.Empty;

    [ModuleInitializer]
    internal static void Initialize()
    {
        Root = Path.Combine(Path.GetTempPath(), "melretra-hub-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(Root, "Packages"));
        Environment.SetEnvironmentVariable("MELRETRA_HUB_DIRECTORY", Root);
        // The test's own git configuration (the Hub drops GIT_ variables, so through HOME) points the
        // Hub's https sources at local repositories.
        Environment.SetEnvironmentVariable("HOME", Root);
        YamlSerialization.Initialize();
        new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            foreach (var work in Work.GetConsumingEnumerable()) work();
        }) { IsBackground = true }.Start();
    }

    private static readonly BlockingCollection<Action> Work = [];

    /// <summary>
    /// Runs a test on the one thread that owns every Hub window, as the Hub's single UI thread does;
    /// Mono posts the forms' awaits to the thread that created the first window.
    /// </summary>
    internal static void OnUiThread(Action test)
    {
        Exception? failure = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() =>
        {
            try { test(); }
            catch (Exception caught) { failure = caught; }
            finally { done.Set(); }
        });
        done.Wait();
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>A local git repository on branch main holding the files, reached through <paramref name="url"/>.</summary>
    internal static string ServeRepository(string url, IReadOnlyDictionary<string, string> files)
    {
        var repository = NewFolder();
        Git(repository, "init", "-q", "-b", "main");
        Commit(repository, files);
        Git(Root, "config", "--global", $"url.{new Uri(repository).AbsoluteUri}.insteadOf", url);
        return repository;
    }

    internal static void Commit(string repository, IReadOnlyDictionary<string, string> files)
    {
        foreach (var file in files)
        {
            var path = Path.Combine(repository, file.Key);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, file.Value);
        }
        Git(repository, "add", "-A");
        Git(repository, "-c", "user.name=Test", "-c", "user.email=test@example.invalid", "commit", "-q", "-m", "Release");
    }

    private static void Git(string directory, params string[] arguments)
    {
        using var git = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("git",
            string.Join(" ", arguments.Select(argument => argument.Contains(' ') ? $"\"{argument}\"" : argument)))
        { WorkingDirectory = directory, UseShellExecute = false })!;
        git.WaitForExit();
        Assert.Equal(0, git.ExitCode);
    }

    /// <summary>Read off the UI thread, which the check's awaits may need while a test waits for it.</summary>
    private static readonly Lazy<string> InstalledDotNetRoot = new(() => Task.Run(() => DotNetEnvironmentOperation.CheckAsync(default)).Result.SdkRoot!);

    /// <summary>
    /// A private dotnet root: a copy of the installed dotnet host, with the .NET 10 Desktop Runtime
    /// and SDK, as far as the Hub's check reads them, where asked for.
    /// </summary>
    internal static string PrivateDotNet(bool desktopRuntime, bool sdk)
    {
        var installed = InstalledDotNetRoot.Value;
        var root = NewFolder();
        foreach (var file in Directory.GetFiles(Path.Combine(installed, "host"), "*", SearchOption.AllDirectories).Append(Path.Combine(installed, "dotnet")))
        {
            var target = Path.Combine(root, file.Substring(installed.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        if (desktopRuntime)
        {
            Directory.CreateDirectory(Path.Combine(root, "shared", "Microsoft.WindowsDesktop.App", "10.0.0"));
            File.WriteAllText(Path.Combine(root, "shared", "Microsoft.WindowsDesktop.App", "10.0.0", "Microsoft.WindowsDesktop.App.deps.json"), "{}");
        }
        if (sdk)
        {
            Directory.CreateDirectory(Path.Combine(root, "sdk", "10.0.100"));
            File.WriteAllText(Path.Combine(root, "sdk", "10.0.100", "dotnet.dll"), string.Empty);
        }
        return root;
    }

    /// <summary>Puts the folder first on PATH until the result is disposed.</summary>
    internal static IDisposable FirstOnPath(string folder)
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", folder + Path.PathSeparator + path);
        return new PathRestore(path);
    }

    private sealed class PathRestore(string? path) : IDisposable
    {
        public void Dispose() => Environment.SetEnvironmentVariable("PATH", path);
    }

    internal static string NewFolder()
    {
        var path = Path.Combine(Root, "Work", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}
