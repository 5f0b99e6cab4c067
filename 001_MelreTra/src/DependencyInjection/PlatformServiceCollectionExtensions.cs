/*
 * Registers platform services into a dependency-injection container, filling each gap with the
 * instance PlatformRuntime provides, then adding utility singletons and runtime contributions.
 * Registrations made before these calls take precedence over the platform defaults.
 * ShareMelreTraPlatformState lets a second container reuse a host provider's input, cursor,
 * display and render-settings utilities, so both containers see the same state.
 */
using MelreTra.Platform;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace MelreTra.DependencyInjection;

public static class PlatformServiceCollectionExtensions
{
    public static IServiceCollection AddMelreTraPlatformServices(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        AddPlatformDefault<IBuildTargetCatalog>(services);
        AddPlatformDefault<IFileSystem>(services);
        AddPlatformDefault<IPathService>(services);
        AddPlatformDefault<IPlatformService>(services);
        AddPlatformDefault<IApplicationPaths>(services);
        services.AddMelreTraPlatformUtilities();
        // Player prefs storage is optional: it is added only when the platform runtime offers one
        // and nothing is registered for it yet.
        if (PlatformRuntime.GetService<IPlayerPrefsStorage>() is { } playerPrefsStorage)
        {
            services.TryAddSingleton(playerPrefsStorage);
        }
        RuntimeServiceContributions.Configure(services);
        return services;
    }

    public static IServiceCollection AddMelreTraPlatformUtilities(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        services.TryAddSingleton<BuildTargetUtility>();
        services.TryAddSingleton<FileUtility>();
        services.TryAddSingleton<InputUtility>();
        services.TryAddSingleton<DisplayUtility>();
        services.TryAddSingleton<RenderSettingsUtility>();
        services.TryAddSingleton<CursorUtility>();
        services.TryAddSingleton<PathUtility>();
        services.TryAddSingleton<PlatformUtility>();
        services.TryAddSingleton<ApplicationPathUtility>();
        // The text and touch utilities are added only when their input service is already
        // registered, so those services must be registered before this call.
        if (services.Any(descriptor => descriptor.ServiceType == typeof(ITextInputService)))
        {
            services.TryAddSingleton<TextInputUtility>();
        }
        if (services.Any(descriptor => descriptor.ServiceType == typeof(ITouchInputService)))
        {
            services.TryAddSingleton<TouchInputUtility>();
        }
        return services;
    }

    public static IServiceCollection ShareMelreTraPlatformState(
        this IServiceCollection services,
        IServiceProvider host)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(host);

        // Replace swaps the first registration for the host's existing instance, so this container
        // does not build its own copy.
        services.Replace(ServiceDescriptor.Singleton(host.GetRequiredService<InputUtility>()));
        services.Replace(ServiceDescriptor.Singleton(host.GetRequiredService<CursorUtility>()));
        services.Replace(ServiceDescriptor.Singleton(host.GetRequiredService<DisplayUtility>()));
        services.Replace(ServiceDescriptor.Singleton(host.GetRequiredService<RenderSettingsUtility>()));
        RuntimeServiceContributions.SharePlatformState(services, host);

        return services;
    }

    public static IDisposable AttachMelreTraRuntimeServices(this IServiceProvider services)
    {
        ArgumentNullException.ThrowIfNull(services);
        return RuntimeServices.Attach(services);
    }

    private static void AddPlatformDefault<T>(IServiceCollection services)
        where T : class
    {
        // Only the service type is checked, so any earlier registration, whatever its lifetime,
        // suppresses the platform default; the default instance itself is resolved eagerly here.
        if (!services.Any(descriptor => descriptor.ServiceType == typeof(T)))
        {
            services.AddSingleton(PlatformRuntime.GetRequiredService<T>());
        }
    }
}
