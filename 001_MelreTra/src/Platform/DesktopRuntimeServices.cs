/*
 * Provides two desktop adapters: one runs background work on the thread pool, and the other
 * samples the process and watches assembly unloads. The CPU figure divides total processor time by
 * wall time since start and then by core count. Unload watching hooks the load context's Unloading
 * event and returns a subscription whose disposal removes the hook.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.Loader;
using MelreTra.Hosting;
using MelreTra.Instrumentation;

namespace MelreTra.Platform;

/// <summary>Background work on the thread pool.</summary>
internal sealed class ThreadPoolBackgroundWorkExecutor : IBackgroundWorkExecutor
{
    public bool IsSupported => true;

    public Task<T> Run<T>(Func<CancellationToken, T> work, CancellationToken cancellationToken)
        => Task.Run(() => work(cancellationToken), cancellationToken);
}

/// <summary>Process samples and assembly unload notices from the desktop runtime.</summary>
internal sealed class DesktopDiagnosticsPlatform : IRuntimeDiagnosticsPlatform
{
    public DiagnosticThreadInfo CurrentThread => new(Environment.CurrentManagedThreadId, Thread.CurrentThread.Name ?? string.Empty);

    public DiagnosticProcessSample CaptureProcess()
    {
        using var process = Process.GetCurrentProcess();
        // Local time on both sides, as Process.StartTime is local.
        var elapsed = DateTime.Now - process.StartTime;
        // A lifetime average, not the current load: 4,000 ms of CPU over 10,000 ms on 4 cores
        // gives 4000 / 10000 / 4 * 100 = 10 percent.
        var cpu = elapsed.TotalMilliseconds > 0
            ? process.TotalProcessorTime.TotalMilliseconds / elapsed.TotalMilliseconds / Environment.ProcessorCount * 100d
            : 0d;
        return new(process.ProcessName, cpu, process.WorkingSet64, process.PrivateMemorySize64);
    }

    /// <summary>Only a collectible load context unloads; for any other assembly the callback never runs.</summary>
    public IDisposable ObserveAssemblyUnloading(Assembly assembly, Action unloading)
    {
        // A null release makes Dispose do nothing.
        if (AssemblyLoadContext.GetLoadContext(assembly) is not { IsCollectible: true } context) return new Subscription(null);
        Action<AssemblyLoadContext> handler = _ => unloading();
        context.Unloading += handler;
        return new Subscription(() => context.Unloading -= handler);
    }

    private sealed class Subscription(Action? release) : IDisposable
    {
        private Action? _release = release;
        /// <summary>
        /// Exchange takes the action out before running it, so repeated or concurrent Dispose calls
        /// remove the handler at most once.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _release, null)?.Invoke();
    }
}
