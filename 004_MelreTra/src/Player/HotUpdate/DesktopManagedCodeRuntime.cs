/*
 * Loads a release of managed-code modules into one assembly image domain on the desktop. The
 * factory takes the first registered provider whose kind matches the request, and asks it for a
 * runtime only when that provider is available. The CoreClr provider builds a runtime over the
 * current domain service. That runtime holds one release at a time. LoadAsync checks the contract
 * version, orders the modules by dependency, creates the domain, loads every module, runs their
 * module constructors, warms the type cache and returns the assemblies. DisposeAsync releases
 * their registrations and unloads the domain, and LoadAsync calls it itself on any failure.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using MelreTra.Build;
using MelreTra.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Phase = MelreTra.Player.HotUpdate.ManagedCodeStartupDiagnostics.Phase;

namespace MelreTra.Player.HotUpdate;

/// <summary>
/// Creates the runtime of the requested kind through the host's providers; a kind without a
/// provider, or whose provider is unavailable, fails with its reason.
/// </summary>
internal sealed class ManagedCodeRuntimeFactory : IManagedCodeRuntimeFactory
{
    public IManagedCodeRuntime CreateRuntime(ManagedCodeRuntimeRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // FirstOrDefault means that when several providers share a kind, the earliest registered
        // one wins. If no provider matches, a NotSupportedException names the kind.
        var provider = request.HostServices.GetServices<IManagedCodeRuntimeProvider>().FirstOrDefault(provider => provider.Kind == request.Kind)
            ?? throw new NotSupportedException($"This Player cannot run {request.Kind} managed code.");
        // An unavailable provider's reason becomes the exception message, and its CreateRuntime is
        // not called.
        return provider.IsAvailable ? provider.CreateRuntime() : throw new NotSupportedException(provider.UnavailableReason);
    }
}

/// <summary>The desktop runtime (CoreClr), available where the platform host loads assembly images.</summary>
internal sealed class CoreClrManagedCodeRuntimeProvider : IManagedCodeRuntimeProvider
{
    public ManagedCodeRuntimeKind Kind => ManagedCodeRuntimeKind.CoreClr;
    /// <summary>
    /// Comparing with true makes a null Available count as unavailable.
    /// </summary>
    public bool IsAvailable => AssemblyDomains.Available?.SupportsImageLoading == true;
    public string? UnavailableReason => IsAvailable ? null : "The platform host cannot load assembly images.";
    public IManagedCodeRuntime CreateRuntime() => new CoreClrManagedCodeRuntime(AssemblyDomains.Current);
}

/// <summary>
/// Loads a release's modules, in their order, into one collectible domain: host assemblies are
/// shared, release modules resolve each other from their images. The loaded assemblies join the
/// runtime's types and initializers as the host's own do; disposal releases their registrations
/// and unloads the domain.
/// </summary>
internal sealed class CoreClrManagedCodeRuntime(IAssemblyDomainService domains) : IManagedCodeRuntime
{
    /// <summary>
    /// Assemblies in load order. The constructor pass reads them, the load result copies them, and
    /// disposal hands them to ReleaseRegistrations.
    /// </summary>
    private readonly List<Assembly> _assemblies = [];
    /// <summary>
    /// Stays non-null from domain creation until disposal and doubles as the loaded flag. Disposal,
    /// including the one a failed load triggers, makes IsLoaded false again.
    /// </summary>
    private IAssemblyImageDomain? _domain;

    public ManagedCodeRuntimeKind Kind => ManagedCodeRuntimeKind.CoreClr;
    public bool IsLoaded => _domain is not null;

    public BValueTask<ManagedCodeLoadResult> LoadAsync(ManagedCodeRelease release, BCancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(release);
        if (IsLoaded) throw new InvalidOperationException("This runtime has already loaded a release.");
        cancellationToken.ThrowIfCancellationRequested();
        // A version mismatch throws before any domain exists, so nothing needs undoing.
        using (ManagedCodeStartupDiagnostics.Measure(Phase.ReleaseValidate))
            if (release.ContractVersion != HotUpdateContract.CurrentVersion)
                throw new InvalidDataException($"Unsupported managed-code contract version {release.ContractVersion}.");
        ManagedCodeModule[] modules;
        using (ManagedCodeStartupDiagnostics.Measure(Phase.RuntimeModuleOrder))
            modules = ManagedCodeGraph.Order(release.Modules, static module => module.Name, static module => module.Dependencies);
        // Order compares names ordinally, but this dictionary ignores case. Two names that differ
        // only in case pass Order and then make ToDictionary throw ArgumentException.
        var images = modules.ToDictionary(static module => module.Name, StringComparer.OrdinalIgnoreCase);
        // _domain is set before any load so that the catch can dispose a partly loaded domain.
        // Release names resolve from their own image and symbols. Other names load from the
        // default domain as shared host assemblies, and ResolveSharedAssembly returns null for
        // release names.
        var domain = _domain = domains.CreateDomain(new AssemblyImageDomainOptions
        {
            Name = "ManagedCode " + release.ReleaseId,
            ResolveImage = name => images.TryGetValue(name.Name!, out var module)
                ? new AssemblyImage(module.Name, module.Image, module.Symbols)
                : throw new FileNotFoundException($"The managed-code release '{release.ReleaseId}' has no module '{name.Name}'."),
            ResolveSharedAssembly = name => images.ContainsKey(name.Name!) ? null : domains.LoadDefault(name),
        });
        try
        {
            // Loading in dependency order puts each module's release dependencies in the domain
            // first.
            foreach (var module in modules)
            {
                // A cancellation between modules throws into the catch, which unloads the partial
                // domain.
                cancellationToken.ThrowIfCancellationRequested();
                using (ManagedCodeStartupDiagnostics.Measure(Phase.RuntimeLoadModule, module.Image.Length))
                    _assemblies.Add(domain.Load(module.Name));
            }
            using (ManagedCodeStartupDiagnostics.Measure(Phase.RuntimeModuleConstructors))
                foreach (var assembly in _assemblies) RuntimeHelpers.RunModuleConstructor(assembly.ManifestModule.ModuleHandle);
            using (ManagedCodeStartupDiagnostics.Measure(Phase.RuntimeGetTypes))
                RuntimeTypeCache.Warmup();
            // The spread copies the list, so clearing _assemblies on disposal leaves the returned
            // result intact.
            return BValueTask<ManagedCodeLoadResult>.FromResult(new ManagedCodeLoadResult(release.ReleaseId, [.. _assemblies]));
        }
        catch
        {
            // The returned task completes synchronously. The bare throw then rethrows the original
            // exception.
            DisposeAsync();
            throw;
        }
    }

    public BValueTask DisposeAsync()
    {
        // A second call finds no domain and returns at once.
        if (_domain is not { } domain) return BValueTask.CompletedTask;
        // Cleared first, so IsLoaded turns false even if releasing the registrations throws.
        _domain = null;
        try
        {
            using (ManagedCodeStartupDiagnostics.Measure(Phase.GateUnregisterAssemblies))
                ManagedCodeServices.ReleaseRegistrations(_assemblies);
        }
        finally
        {
            // Runs even when ReleaseRegistrations throws; that exception still propagates after
            // the domain is disposed.
            _assemblies.Clear();
            domain.Dispose();
        }
        return BValueTask.CompletedTask;
    }
}
