namespace MelreTra.Instrumentation;

/// <summary>
/// One named live metric supplied by an engine or asset subsystem.
/// </summary>
public sealed record RuntimeDiagnosticCounter(
    string Name,
    string DisplayName,
    RuntimeDiagnosticUnit Unit,
    Func<double> Read);

/// <summary>
/// A diagnostic publisher with one to sixty-four uniquely named counters.
/// </summary>
public sealed record RuntimeDiagnosticModule(
    string Id,
    string DisplayName,
    IReadOnlyList<RuntimeDiagnosticCounter> Counters);

/// <summary>
/// Owns MelreTra's process-wide live diagnostic module list.
/// </summary>
public static class RuntimeDiagnosticRegistry
{
    /// <summary>
    /// Registers a publisher until the returned registration is disposed or the assembly
    /// declaring its first counter reader unloads.
    /// </summary>
    public static IDisposable Register(string id, string displayName, params RuntimeDiagnosticCounter[] counters)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentException.ThrowIfNullOrWhiteSpace(displayName);
        // Counter names are compared ordinally, so names differing only in case count as distinct.
        if (counters.Length is < 1 or > 64 || !HaveUniqueNames(counters))
            throw new ArgumentException("Diagnostic modules require 1–64 uniquely named counters.");
        var module = new RuntimeDiagnosticModule(id, displayName, Array.AsReadOnly(counters));
        // Re-registering an id replaces the earlier module rather than failing; the earlier
        // registration's Dispose then leaves the newer module in place.
        lock (Modules) Modules[id] = module;
        return new Registration(module);
    }

    /// <summary>A snapshot of the currently registered modules.</summary>
    public static IReadOnlyCollection<RuntimeDiagnosticModule> modules
    {
        get { lock (Modules) return Modules.Values.ToArray(); }
    }

    private static bool HaveUniqueNames(RuntimeDiagnosticCounter[] counters)
    {
        // For up to eight counters the quadratic pairwise scan avoids allocating a set; larger
        // arrays use a hash set.
        if (counters.Length <= 8)
        {
            for (int i = 0; i < counters.Length; i++)
            {
                var name = counters[i].Name;
                for (int j = 0; j < i; j++)
                    if (string.Equals(name, counters[j].Name, StringComparison.Ordinal))
                        return false;
            }
            return true;
        }
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var counter in counters)
            if (!names.Add(counter.Name))
                return false;
        return true;
    }

    /// <summary>
    /// Registration, disposal and enumeration of modules lock this dictionary, since subsystems
    /// and assembly-unload callbacks reach it from different threads.
    /// </summary>
    private static readonly Dictionary<string, RuntimeDiagnosticModule> Modules = new(StringComparer.Ordinal);

    private sealed class Registration : IDisposable
    {
        private RuntimeDiagnosticModule? _module;
        private readonly IDisposable _unloading;

        internal Registration(RuntimeDiagnosticModule module)
        {
            _module = module;
            // Ties the module to the assembly declaring its first counter's reader; unloading that
            // assembly disposes this registration.
            _unloading = Instrumentation.DiagnosticsPlatform.ObserveAssemblyUnloading(
                module.Counters[0].Read.Method.Module.Assembly, Dispose);
        }

        public void Dispose()
        {
            var module = Interlocked.Exchange(ref _module, null);
            if (module is null) return;
            // Removes only if the entry is still this module, so a newer module registered under
            // the same id survives.
            lock (RuntimeDiagnosticRegistry.Modules)
                if (RuntimeDiagnosticRegistry.Modules.TryGetValue(module.Id, out var current) && ReferenceEquals(current, module))
                    RuntimeDiagnosticRegistry.Modules.Remove(module.Id);
            _unloading.Dispose();
        }
    }
}
