using System;
using System.Collections.Generic;
using System.Reflection;

namespace MelreTra.Hosting;

/// <summary>
/// Loads assemblies into the default domain or into separate domains that may be collectible.
/// </summary>
public interface IAssemblyDomainService
{
    /// <summary>
    /// Tells whether LoadDefaultImage and image-based domains can be used on this host.
    /// </summary>
    global::System.Boolean SupportsImageLoading { get; }

    global::System.Collections.Generic.IReadOnlyList<global::System.Reflection.Assembly> DefaultAssemblies { get; }

    global::System.Boolean IsDefaultAssembly(
        global::System.Reflection.Assembly assembly);

    global::System.Boolean IsCollectible(
        global::System.Reflection.Assembly assembly);

    global::System.String GetDomainName(
        global::System.Reflection.Assembly assembly);

    global::System.Reflection.Assembly LoadDefault(
        global::System.Reflection.AssemblyName name);

    global::System.Reflection.Assembly LoadDefaultImage(
        MelreTra.Hosting.AssemblyImage image);

    /// <summary>
    /// The returned handle stops the resolver when disposed; keeping it alive keeps the resolver
    /// registered.
    /// </summary>
    global::System.IDisposable ObserveDefaultResolution(
        global::System.Func<global::System.Reflection.AssemblyName, global::System.Reflection.Assembly> resolver);

    MelreTra.Hosting.IAssemblyImageDomain CreateDomain(
        MelreTra.Hosting.AssemblyImageDomainOptions options);
}
