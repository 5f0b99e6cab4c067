namespace MelreTra.Instrumentation;

/// <summary>
/// Runtime diagnostics sample describing one process.
/// </summary>
public readonly record struct DiagnosticProcessSample(
    string Name,
    double CpuPercent,
    long WorkingSetBytes,
    long PrivateBytes);

/// <summary>
/// Process thread metadata.
/// </summary>
public readonly record struct DiagnosticThreadInfo(int Id, string Name);

/// <summary>
/// Engine-wide process-bound runtime diagnostics and lifecycle observation.
/// </summary>
/// <remarks>
/// The active implementation is supplied through an internal service resolver.
/// When none is set, observations return an inert registration.
/// </remarks>
public static class DiagnosticsPlatform
{
    /// <summary>
    /// Null until an internal caller installs a resolver; every observation then falls back to the
    /// inert registration.
    /// </summary>
    private static Func<IRuntimeDiagnosticsPlatform>? _resolveService;

    internal static void SetServiceResolver(Func<IRuntimeDiagnosticsPlatform> resolveService) =>
        _resolveService = resolveService ?? throw new ArgumentNullException(nameof(resolveService));

    /// <summary>
    /// Observes unloading of the supplied assembly and invokes the callback when it happens.
    /// Dispose the returned registration to stop observing.
    /// </summary>
    public static IDisposable ObserveAssemblyUnloading(System.Reflection.Assembly assembly, Action unloading)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        ArgumentNullException.ThrowIfNull(unloading);
        // Either a missing resolver or a resolver returning null yields the shared no-op
        // registration, so callers can always dispose the result.
        return _resolveService?.Invoke()?.ObserveAssemblyUnloading(assembly, unloading) ?? EmptyRegistration.Instance;
    }

    /// <summary>
    /// Stateless, so one shared instance serves every caller and repeated Dispose calls do nothing.
    /// </summary>
    private sealed class EmptyRegistration : IDisposable
    {
        internal static readonly EmptyRegistration Instance = new();
        public void Dispose() { }
    }
}
