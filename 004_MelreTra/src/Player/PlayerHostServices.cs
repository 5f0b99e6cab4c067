/*
 * Public helpers for host setup: setting the application data path, installing a persistent data
 * path override into a service collection, and creating a buffered Player log writer.
 * ConfigureDataDirectory resolves PathUtility from the global RuntimeServices, so those must
 * already be available.
 */
using MelreTra.DependencyInjection;
using MelreTra.Platform;
using Microsoft.Extensions.DependencyInjection;

namespace MelreTra.Player;

public static class PlayerHostServices
{
    public static void ConfigureDataDirectory(string directory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        var pathService = RuntimeServices.GetRequiredService<PathUtility>();
        var fullPath = pathService.GetFullPath(directory);
        Application.dataPath = fullPath;
    }

    public static string? ConfigurePersistentDataDirectory(
        IServiceCollection services,
        string? explicitPath = null,
        IServiceProvider? owningServices = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        return PlayerPersistentApplicationPaths.Configure(
            services,
            explicitPath,
            owningServices);
    }

    /// <summary>
    /// The defaults are a capacity of 4096, a character budget of 2 * 1024 * 1024 = 2,097,152 and a
    /// 100 ms flush interval, on a background thread.
    /// </summary>
    public static IPlayerLogWriter CreateBufferedLogWriter(
        TextWriter writer,
        Action<string> fallback,
        bool useBackgroundThread = true,
        int capacity = 4096,
        int characterBudget = 2 * 1024 * 1024,
        int flushIntervalMilliseconds = 100) =>
        new BufferedPlayerLogWriter(
            writer,
            fallback,
            useBackgroundThread,
            capacity,
            characterBudget,
            flushIntervalMilliseconds);
}
