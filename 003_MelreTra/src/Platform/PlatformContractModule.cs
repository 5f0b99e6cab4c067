using System.Runtime.CompilerServices;
using MelreTra.Hosting;
using MelreTra.Rendering.Rhi;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace MelreTra.Platform;

internal static class PlatformContractModule
{
    /// <summary>
    /// Runs when the assembly loads, so registration happens before any host builds its services.
    /// </summary>
    [ModuleInitializer]
    internal static void Register()
    {
        Hosting.HostAssemblyRegistry.Register(typeof(PlatformContractModule).Assembly);
        DependencyInjection.RuntimeServiceContributions.Register(static services =>
        {
            services.TryAddSingleton<IGraphicsPlatformService, GraphicsPlatformService>();
            services.TryAddSingleton<GraphicsUtility>();
        });
        // The platform-state registration replaces the descriptor with the host's already-resolved
        // instance, so both containers share one GraphicsUtility.
        DependencyInjection.RuntimeServiceContributions.RegisterPlatformState(
            static (services, host) => services.Replace(ServiceDescriptor.Singleton(
                host.GetRequiredService<GraphicsUtility>())));
    }
}

/// <summary>
/// Registers DI-owned overridable utility services supplied by host platforms.
/// </summary>
public static class PlatformContractServices
{
    /// <summary>
    /// Adds host utility defaults without replacing an implementation already supplied by a platform.
    /// </summary>
    public static IServiceCollection AddMelreTraHostContracts(
        this IServiceCollection services)
    {
        // TryAdd keeps any GraphicsUtility a platform registered earlier.
        services.TryAddSingleton<GraphicsUtility>();
        return services;
    }
}
