using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace MelreTra.DependencyInjection;

/// <summary>
/// Registers the explicit context required by the engine service composition root.
/// </summary>
public static class CoreServiceCollectionExtensions
{
    /// <summary>
    /// Registers the required <see cref="EngineServiceContext"/> and optionally folds explicit
    /// service modules into the caller-owned <paramref name="services"/> collection.
    /// </summary>
    public static IServiceCollection AddMelreTraCore(
        this IServiceCollection services,
        EngineServiceContext context,
        IEnumerable<IEngineServiceModule>? modules = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(context);

        // An existing context is kept, but modules still receive the context passed in here.
        services.TryAddSingleton(context);
        if (modules is not null)
            foreach (var module in modules)
            {
                // A null module throws after the modules before it have already changed the
                // collection.
                ArgumentNullException.ThrowIfNull(module);
                module.ConfigureServices(services, context);
            }

        return services;
    }
}
