/*
 * Builds HostPresentationOptions from three sources: the project's window settings, the current
 * build target descriptor and the graphics backend parsed from the runtime settings. Both data
 * objects are validated before anything else is read.
 */
using MelreTra.Build;
using MelreTra.Hosting;
using MelreTra.ProjectSystem;
using Microsoft.Extensions.DependencyInjection;

namespace MelreTra.Platform;

public static class HostPresentationConfiguration
{
    public static HostPresentationOptions Create(
        RuntimeProjectData project,
        RuntimeSettingsData settings,
        IServiceProvider services)
    {
        RuntimeConfiguration.Validate(project);
        RuntimeConfiguration.Validate(settings);
        // The services come from GetRequiredService, so a provider without FileUtility,
        // PathUtility or PlatformUtility throws here.
        var platformManifest = BuildTargetManifestSerializer.LoadCurrent(
            null,
            services.GetRequiredService<FileUtility>(),
            services.GetRequiredService<PathUtility>(),
            services.GetRequiredService<PlatformUtility>());
        var target = platformManifest.ToDescriptor();
        var window = project.Window;
        return new(
            new HostWindowOptions(window.Title, window.Width, window.Height, window.VSync),
            target,
            MelreTra.Rendering.Rhi.GraphicsBackendDefaults.Parse(settings.GraphicsBackend));
    }
}
