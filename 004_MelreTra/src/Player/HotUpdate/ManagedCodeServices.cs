/*
 * Public entry points: OrderModules null-checks its three arguments and delegates to
 * ManagedCodeGraph.Order, and ReleaseRegistrations forwards the assemblies to
 * RuntimeAssemblyCleanup.Unregister.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace MelreTra.Player.HotUpdate;

public static class ManagedCodeServices
{
    public static T[] OrderModules<T>(
        IEnumerable<T> modules,
        Func<T, string> getName,
        Func<T, IEnumerable<string>> getDependencies)
    {
        ArgumentNullException.ThrowIfNull(modules);
        ArgumentNullException.ThrowIfNull(getName);
        ArgumentNullException.ThrowIfNull(getDependencies);
        return ManagedCodeGraph.Order(modules, getName, getDependencies);
    }

    public static void ReleaseRegistrations(IEnumerable<Assembly> assemblies)
    {
        RuntimeAssemblyCleanup.Unregister(assemblies);
    }
}
