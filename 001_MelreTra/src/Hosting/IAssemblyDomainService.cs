/*
 * Describes assembly loading into a default context and into separate image domains made by
 * CreateDomain. Callers can ask, for each assembly, whether it is a default one, whether it is
 * collectible and which domain name it has. ObserveDefaultResolution takes a resolver callback and
 * hands back an IDisposable.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace MelreTra.Hosting;

public interface IAssemblyDomainService
{
    bool SupportsImageLoading { get; }

    IReadOnlyList<Assembly> DefaultAssemblies { get; }

    bool IsDefaultAssembly(Assembly assembly);

    bool IsCollectible(Assembly assembly);

    string GetDomainName(Assembly assembly);

    Assembly LoadDefault(AssemblyName name);

    Assembly LoadDefaultImage(AssemblyImage image);

    IDisposable ObserveDefaultResolution(Func<AssemblyName, Assembly> resolver);

    IAssemblyImageDomain CreateDomain(AssemblyImageDomainOptions options);
}
