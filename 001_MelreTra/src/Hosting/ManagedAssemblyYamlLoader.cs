using System.Reflection;
using System.Runtime.Loader;

namespace MelreTra.Hosting;

/// <summary>Immutable managed assembly bytes.</summary>
public sealed record AssemblyImage(
    string Name,
    ReadOnlyMemory<byte> Image,
    ReadOnlyMemory<byte> Symbols = default);

/// <summary>
/// ResolveImage must return an image for every requested name. ResolveSharedAssembly may return
/// null to fall back to loading an isolated image.
/// </summary>
public sealed class AssemblyImageDomainOptions
{
    /// <summary>Selects the kind of image domain.</summary>
    public AssemblyImageDomainKind Kind { get; init; }
    /// <summary>Resolves an exact assembly name to application-controlled image bytes.</summary>
    public required Func<AssemblyName, AssemblyImage> ResolveImage { get; init; }
    /// <summary>Optional reference to an already identity-compatible image loaded by this host.</summary>
    public Func<AssemblyName, Assembly?>? ResolveSharedAssembly { get; init; }
    /// <summary>
    /// A display name for the domain. Resolution does not depend on it.
    /// </summary>
    public string Name { get; init; } = "ManagedAssemblies";
}
