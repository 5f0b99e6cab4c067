/*
 * Loads assemblies on the desktop runtime, either into the default AssemblyLoadContext or into
 * collectible contexts built from in-memory assembly images. Default loads go by name or by image,
 * and ObserveDefaultResolution hooks the default context's Resolving event, returning a handle
 * that unhooks it. CreateDomain accepts only the Collectible kind and returns an ImageDomain. An
 * ImageDomain asks its options for a shared host assembly first and otherwise loads the image the
 * options resolve, recording each such assembly as its own. Disposing a domain clears that record
 * and unloads the context, and Lifetime's weak reference shows when the context has been
 * collected.
 */
using System.Reflection;
using System.Runtime.Loader;

namespace MelreTra.Hosting;

/// <summary>
/// Assembly loading on the desktop runtime: the default load context, and collectible contexts
/// that load assembly images for plug-in and hot-update code.
/// </summary>
internal sealed class DesktopAssemblyDomainService : IAssemblyDomainService
{
    public bool SupportsImageLoading => true;
    /// <summary>
    /// Builds a new array on each read, keeping only assemblies whose load context is the default
    /// one, so assemblies in collectible domains are left out.
    /// </summary>
    public IReadOnlyList<Assembly> DefaultAssemblies => [.. AppDomain.CurrentDomain.GetAssemblies().Where(IsDefaultAssembly)];
    public bool IsDefaultAssembly(Assembly assembly) => AssemblyLoadContext.GetLoadContext(assembly) == AssemblyLoadContext.Default;
    public bool IsCollectible(Assembly assembly) => assembly.IsCollectible;
    /// <summary>
    /// An assembly with no load context, or a context with no name, gives an empty string.
    /// </summary>
    public string GetDomainName(Assembly assembly) => AssemblyLoadContext.GetLoadContext(assembly)?.Name ?? string.Empty;
    public Assembly LoadDefault(AssemblyName name) => AssemblyLoadContext.Default.LoadFromAssemblyName(name);
    public Assembly LoadDefaultImage(AssemblyImage image) => Load(AssemblyLoadContext.Default, image);

    public IDisposable ObserveDefaultResolution(Func<AssemblyName, Assembly> resolver)
    {
        ArgumentNullException.ThrowIfNull(resolver);
        // The adapted delegate is kept in one variable so the release can remove exactly the
        // instance that was added.
        Func<AssemblyLoadContext, AssemblyName, Assembly?> handler = (_, name) => resolver(name);
        AssemblyLoadContext.Default.Resolving += handler;
        return new Release(() => AssemblyLoadContext.Default.Resolving -= handler);
    }

    /// <summary>Only collectible domains exist on the desktop runtime; it has no interpreter.</summary>
    public IAssemblyImageDomain CreateDomain(AssemblyImageDomainOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (options.Kind != AssemblyImageDomainKind.Collectible)
            throw new NotSupportedException($"The desktop runtime cannot create a {options.Kind} assembly domain.");
        return new ImageDomain(options);
    }

    private static Assembly Load(AssemblyLoadContext context, AssemblyImage image)
    {
        // Both images are copied into memory streams that are disposed once LoadFromStream
        // returns; an empty symbol image loads the assembly with no symbols.
        using var assembly = new MemoryStream(image.Image.ToArray());
        using var symbols = image.Symbols.IsEmpty ? null : new MemoryStream(image.Symbols.ToArray());
        return context.LoadFromStream(assembly, symbols);
    }

    private sealed class ImageDomain(AssemblyImageDomainOptions options) : AssemblyLoadContext(options.Name, isCollectible: true), IAssemblyImageDomain
    {
        private readonly HashSet<Assembly> _owned = [];
        /// <summary>
        /// Created on the first read of Lifetime, so every later read returns the same
        /// WeakReference.
        /// </summary>
        private WeakReference? _lifetime;

        bool IAssemblyImageDomain.IsCollectible => IsCollectible;
        /// <summary>Alive until the unloaded domain is collected.</summary>
        public WeakReference Lifetime => _lifetime ??= new WeakReference(this);
        public bool OwnsAssembly(Assembly assembly) => _owned.Contains(assembly);
        public Assembly Load(string name) => LoadFromAssemblyName(new AssemblyName(name));

        /// <summary>A shared host assembly wins; any other name loads from the image the options resolve.</summary>
        protected override Assembly? Load(AssemblyName assemblyName)
        {
            // A shared assembly is returned as the host's own object and is not added to the owned
            // set, so OwnsAssembly is false for it.
            if (options.ResolveSharedAssembly?.Invoke(assemblyName) is { } shared) return shared;
            var assembly = DesktopAssemblyDomainService.Load(this, options.ResolveImage(assemblyName));
            // Only assemblies this context loads from images are tracked here.
            _owned.Add(assembly);
            return assembly;
        }

        public void Dispose()
        {
            _owned.Clear();
            // Unload only begins unloading; the context is collected once nothing references it,
            // which Lifetime's weak reference reveals.
            Unload();
        }
    }

    private sealed class Release(Action release) : IDisposable
    {
        private Action? _release = release;
        /// <summary>
        /// Interlocked.Exchange takes the action out once, so a second or concurrent Dispose does
        /// nothing.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _release, null)?.Invoke();
    }
}
