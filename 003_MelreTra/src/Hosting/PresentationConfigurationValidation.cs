/*
 * Validates runtime project and settings data, requiring a window and default resolution of at
 * least 320 by 200 pixels; a missing window also fails.
 */
using System.IO;
using System.Runtime.CompilerServices;
using MelreTra.DependencyInjection;
using MelreTra.ProjectSystem;

namespace MelreTra.Hosting;

internal sealed class PresentationConfigurationValidation : IRuntimeConfigurationExtension
{
    /// <summary>
    /// Runs when the assembly loads and registers one instance as the default
    /// IRuntimeConfigurationExtension, so no explicit setup call is needed.
    /// </summary>
    [ModuleInitializer]
    internal static void Register()
        => RuntimeServiceContributions.RegisterDefault<IRuntimeConfigurationExtension>(new PresentationConfigurationValidation());

    public void Validate(RuntimeProjectData project)
    {
        if (project.Window is null || project.Window.Width < 320 || project.Window.Height < 200)
            throw new InvalidDataException("Runtime window size is too small.");
    }

    public void Validate(RuntimeSettingsData settings)
    {
        if (settings.DefaultScreenWidth < 320 || settings.DefaultScreenHeight < 200)
            throw new InvalidDataException("Default screen resolution is too small.");
    }
}
