/*
 * Registers rendering services by delegating entirely to the platform service registration and
 * returning the same collection.
 */
using Microsoft.Extensions.DependencyInjection;

namespace MelreTra.DependencyInjection;

public static class RenderingServiceCollectionExtensions
{
    public static IServiceCollection AddMelreTraRenderingServices(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        services.AddMelreTraPlatformServices();
        return services;
    }
}
