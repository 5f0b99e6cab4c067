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

    internal static string NewFolder()
    {
        var path = Path.Combine(Root, "Work", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}
