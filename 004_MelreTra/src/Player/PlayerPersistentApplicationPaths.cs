/*
 * Overrides the persistent data directory while leaving every other application path to the
 * wrapped IApplicationPaths. Configure takes the explicit path or, if that is blank, the
 * environment variable. It requires the path to be fully qualified, normalizes it, and replaces
 * the IApplicationPaths and ApplicationPathUtility singletons in the collection.
 */
using MelreTra.DependencyInjection;
using MelreTra.Platform;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace MelreTra.Player;

internal sealed class PlayerPersistentApplicationPaths(
    IApplicationPaths inner,
    string persistentDirectory) : IApplicationPaths
{
    public string BaseDirectory => inner.BaseDirectory;

    public string CurrentDirectory => inner.CurrentDirectory;

    public string TemporaryDirectory => inner.TemporaryDirectory;

    public string ProcessPath => inner.ProcessPath;

    /// <summary>
    /// Ignores the company and product names; every caller gets the same configured directory.
    /// </summary>
    public string GetPersistentDataDirectory(
        string companyName,
        string productName) => persistentDirectory;

    internal static string? Configure(
        IServiceCollection services,
        string? explicitPath = null,
        IServiceProvider? owningServices = null)
    {
        // Without an owning provider, services are resolved from the collection itself through
        // BootstrapServiceResolver.
        var resolver = owningServices ??
                       new BootstrapServiceResolver(services);
        var environment = string.IsNullOrWhiteSpace(explicitPath)
            ? resolver.GetRequiredService<PlatformUtility>()
                .GetEnvironmentVariable(
                    PlayerHost.PersistentDataPathEnvironmentVariable)
            : explicitPath;
        if (string.IsNullOrWhiteSpace(environment))
            return null;
        var pathService = resolver.GetRequiredService<PathUtility>();
        if (!pathService.IsPathFullyQualified(environment))
            throw new InvalidDataException(
                "The Player persistent data override must be an absolute path.");
        // Example: an absolute path ending in a separator, such as /data/save/, becomes
        // /data/save.
        var directory = pathService.TrimEndingDirectorySeparator(
            pathService.GetFullPath(environment));
        var inner = resolver.GetRequiredService<IApplicationPaths>();
        var paths = new PlayerPersistentApplicationPaths(inner, directory);
        services.Replace(ServiceDescriptor.Singleton<IApplicationPaths>(paths));
        services.Replace(ServiceDescriptor.Singleton(
            new ApplicationPathUtility(paths)));
        return directory;
    }
}
