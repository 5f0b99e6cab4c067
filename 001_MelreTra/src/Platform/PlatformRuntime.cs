using System.Runtime.CompilerServices;
using MelreTra.DependencyInjection;
using MelreTra.Hosting;
using MelreTra.Instrumentation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace MelreTra.Platform;

/// <summary>
/// The platform defaults of the desktop programs (Windows, Linux and macOS through the base
/// library): what RuntimeServices falls back to, and what AddMelreTraPlatformServices registers
/// when the host registered nothing of its own.
/// </summary>
public static class PlatformRuntime
{
    private static readonly ServiceProvider Defaults = CreateDefaults();

    public static T? GetService<T>() where T : class => Defaults.GetService<T>();

    public static T GetRequiredService<T>() where T : class
        => GetService<T>() ?? throw new PlatformNotSupportedException($"The desktop platform has no {typeof(T).Name}.");

    /// <summary>
    /// Runs when the core library loads: background work runs on the thread pool, and every
    /// container built with the platform services gets its own input, cursor, display and render
    /// settings for its window to feed.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        RuntimeServiceContributions.RegisterDefault<IBackgroundWorkExecutor>(new ThreadPoolBackgroundWorkExecutor());
        RuntimeServiceContributions.Register(static services =>
        {
            services.TryAddSingleton<IInputService, DesktopInputService>();
            services.TryAddSingleton<ICursorService, DesktopCursorService>();
            services.TryAddSingleton<IDisplayService, DesktopDisplayService>();
            services.TryAddSingleton<IRenderSettingsService, DesktopRenderSettingsService>();
        });
    }

    private static ServiceProvider CreateDefaults()
    {
        var platform = new DesktopPlatformService();
        var services = new ServiceCollection()
            .AddSingleton<IFileSystem, DesktopFileSystem>()
            .AddSingleton<IPathService, DesktopPathService>()
            .AddSingleton<IPlatformService>(platform)
            .AddSingleton<IApplicationPaths>(platform)
            .AddSingleton<IBuildTargetCatalog, DesktopBuildTargetCatalog>()
            .AddSingleton<IPlayerPrefsStorage, FilePlayerPrefsStorage>()
            .AddSingleton<IAssemblyDomainService, DesktopAssemblyDomainService>()
            .AddSingleton<IRuntimeDiagnosticsPlatform, DesktopDiagnosticsPlatform>()
            .AddSingleton<IInputService, DesktopInputService>()
            .AddSingleton<ICursorService, DesktopCursorService>()
            .AddSingleton<IDisplayService, DesktopDisplayService>()
            .AddSingleton<IRenderSettingsService, DesktopRenderSettingsService>();
        services.AddMelreTraPlatformUtilities();
        return services.BuildServiceProvider();
    }
}
