using System.Runtime.CompilerServices;

namespace MelreTra.Hosting;

/// <summary>Registers the required intrinsic-package anchor with the host-owned registry once the image binds.</summary>
internal static class PackageHostAnchorRegistration
{
    /// <summary>
    /// Runs when this module is first initialized, so the anchor is registered before any type in
    /// it is used.
    /// </summary>
    [ModuleInitializer]
    internal static void Register() => HostAssemblyRegistry.RegisterAnchor(typeof(PoolStatistics));
}
