/*
 * Provides current thread info, process samples, and a disposable watcher for a given assembly's
 * unloading.
 */
using System;
using System.Reflection;

namespace MelreTra.Instrumentation;

public interface IRuntimeDiagnosticsPlatform
{
    DiagnosticThreadInfo CurrentThread { get; }

    DiagnosticProcessSample CaptureProcess();

    IDisposable ObserveAssemblyUnloading(Assembly assembly, Action unloading);
}
