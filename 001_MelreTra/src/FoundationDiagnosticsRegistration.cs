/*
 * Runs when the module loads, before any of its code, and gives DiagnosticsPlatform a resolver
 * that looks up its platform through RuntimeServices.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace MelreTra;

internal static class FoundationDiagnosticsRegistration
{
    [ModuleInitializer]
    internal static void Initialize()
    {
        // The lambda defers lookup, so services attached later are still found.
        MelreTra.Instrumentation.DiagnosticsPlatform.SetServiceResolver(() => RuntimeServices.GetService<MelreTra.Instrumentation.IRuntimeDiagnosticsPlatform>());
    }
}
