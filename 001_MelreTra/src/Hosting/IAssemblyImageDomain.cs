/*
 * Declares a disposable domain that loads assemblies by name, reports whether it owns a given
 * assembly and exposes its lifetime as a WeakReference.
 */
using System;
using System.Reflection;

namespace MelreTra.Hosting;

public interface IAssemblyImageDomain : IDisposable
{
    bool IsCollectible { get; }

    WeakReference Lifetime { get; }

    bool OwnsAssembly(Assembly assembly);

    Assembly Load(string name);
}
