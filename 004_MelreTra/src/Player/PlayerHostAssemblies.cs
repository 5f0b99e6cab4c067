using MelreTra.Hosting;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace MelreTra.Player;

internal static class PlayerHostAssemblies
{
    /// <summary>
    /// Runs when this module loads; registers this assembly and every MelreTra assembly it
    /// references, recursively.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        var root = typeof(PlayerHostAssemblies).Assembly;
        var loader = AssemblyDomains.Available;
        // Only runs when this assembly lives in the default load context.
        if (loader is null || !loader.IsDefaultAssembly(root)) return;

        var visited = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase);
        Register(root);

        void Register(Assembly assembly)
        {
            // Names compare case-insensitively, so each assembly is registered once and reference
            // cycles terminate.
            if (!visited.Add(assembly.GetName().Name!)) return;
            HostAssemblyRegistry.Register(assembly);
            foreach (var reference in assembly.GetReferencedAssemblies())
            {
                if (reference.Name?.StartsWith(
                        "MelreTra",
                        StringComparison.Ordinal) == true)
                    Register(loader.LoadDefault(reference));
            }
            // Forces module initializers of referenced MelreTra assemblies; the root's own
            // initializer is already running.
            if (!ReferenceEquals(assembly, root))
                RuntimeHelpers.RunModuleConstructor(
                    assembly.ManifestModule.ModuleHandle);
        }
    }
}
