using System.Reflection;
using MelreTra.Build;

namespace MelreTra.Player.HotUpdate;

/// <summary>The release manifest: its id, contract version and modules with their payload addresses.</summary>
public sealed class ManagedCodeReleaseManifest
{
    public string ReleaseId { get; set; } = string.Empty;
    public int ContractVersion { get; set; } = HotUpdateContract.CurrentVersion;
    public List<ManagedCodeModuleManifest> Modules { get; set; } = [];

    /// <summary>Refuses a blank id, another contract version, and modules without unique names, an assembly or an acyclic order.</summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(ReleaseId)) throw new InvalidDataException("The managed-code release has no id.");
        if (ContractVersion != HotUpdateContract.CurrentVersion)
            throw new InvalidDataException($"Unsupported managed-code contract version {ContractVersion}.");
        foreach (var module in Modules)
            if (string.IsNullOrWhiteSpace(module.Name) || string.IsNullOrWhiteSpace(module.AssemblyAddress))
                throw new InvalidDataException("Every managed-code module needs a name and an assembly address.");
        _ = ManagedCodeGraph.Order(Modules, static module => module.Name, static module => module.Dependencies);
    }
}

public sealed class ManagedCodeModuleManifest
{
    public string Name { get; set; } = string.Empty;
    public string BuildId { get; set; } = string.Empty;
    public string AssemblyAddress { get; set; } = string.Empty;
    public string SymbolsAddress { get; set; } = string.Empty;
    /// <summary>Names of modules of the release this one needs loaded first; other names are host assemblies.</summary>
    public List<string> Dependencies { get; set; } = [];
}

/// <summary>One loaded module; it keeps its own copy of the image and symbol bytes.</summary>
public sealed class ManagedCodeModule(string name, string buildId, ReadOnlySpan<byte> image, ReadOnlySpan<byte> symbols, IReadOnlyList<string> dependencies)
{
    public string Name { get; } = name;
    public string BuildId { get; } = buildId;
    public ReadOnlyMemory<byte> Image { get; } = image.ToArray();
    public ReadOnlyMemory<byte> Symbols { get; } = symbols.ToArray();
    public IReadOnlyList<string> Dependencies { get; } = [.. dependencies];
}

/// <summary>A loaded release, its modules in dependency order.</summary>
public sealed class ManagedCodeRelease(string releaseId, IReadOnlyList<ManagedCodeModule> modules, int contractVersion)
{
    public string ReleaseId { get; } = releaseId;
    public IReadOnlyList<ManagedCodeModule> Modules { get; } = modules;
    public int ContractVersion { get; } = contractVersion;
}

public sealed record ManagedCodeRuntimeRequest(ManagedCodeRuntimeKind Kind, IServiceProvider HostServices);

public sealed record ManagedCodeLoadResult(string ReleaseId, IReadOnlyList<Assembly> Assemblies);

/// <summary>Orders modules so each comes after the release modules it depends on.</summary>
internal static class ManagedCodeGraph
{
    /// <summary>Keeps the given order where dependencies allow; a duplicate name or a cycle throws.</summary>
    internal static T[] Order<T>(IEnumerable<T> modules, Func<T, string> getName, Func<T, IEnumerable<string>> getDependencies)
    {
        var items = modules.ToArray();
        var byName = new Dictionary<string, T>(StringComparer.Ordinal);
        foreach (var item in items)
            if (!byName.TryAdd(getName(item), item))
                throw new InvalidDataException($"The managed-code module '{getName(item)}' appears twice.");
        var ordered = new List<T>(items.Length);
        var state = new Dictionary<string, bool>(StringComparer.Ordinal);
        foreach (var item in items) Visit(item);
        return [.. ordered];

        void Visit(T item)
        {
            var name = getName(item);
            if (state.TryGetValue(name, out var done))
            {
                if (!done) throw new InvalidDataException($"The managed-code module '{name}' depends on itself.");
                return;
            }
            state[name] = false;
            foreach (var dependency in getDependencies(item))
                if (byName.TryGetValue(dependency, out var required)) Visit(required);
            state[name] = true;
            ordered.Add(item);
        }
    }
}
