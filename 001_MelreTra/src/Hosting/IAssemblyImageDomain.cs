using System;
using System.Reflection;

namespace MelreTra.Hosting;

/// <summary>
/// A separate load domain; disposing it ends its lifetime.
/// </summary>
public interface IAssemblyImageDomain : global::System.IDisposable
{
    global::System.Boolean IsCollectible { get; }

    /// <summary>
    /// The weak reference lets callers check whether the domain has been collected after disposal.
    /// </summary>
    global::System.WeakReference Lifetime { get; }

    global::System.Boolean OwnsAssembly(
        global::System.Reflection.Assembly assembly);

    global::System.Reflection.Assembly Load(
        global::System.String name);
}
