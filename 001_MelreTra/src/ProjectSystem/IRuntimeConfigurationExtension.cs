/*
 * Validates runtime project data and runtime settings data through two overloads.
 */
namespace MelreTra.ProjectSystem;

public interface IRuntimeConfigurationExtension
{
    void Validate(
        RuntimeProjectData project);

    void Validate(
        RuntimeSettingsData settings);
}
