using System;
using System.Reflection;

namespace MelreTra.Instrumentation;

public interface IRuntimeDiagnosticsPlatform
{
    global::MelreTra.Instrumentation.DiagnosticThreadInfo CurrentThread { get; }

    global::MelreTra.Instrumentation.DiagnosticProcessSample CaptureProcess();

    /// <summary>
    /// Runs the callback when the assembly starts unloading; disposing the handle cancels the
    /// observation.
    /// </summary>
    global::System.IDisposable ObserveAssemblyUnloading(
        global::System.Reflection.Assembly assembly,
        global::System.Action unloading);
}
