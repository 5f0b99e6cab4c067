/*
 * Exposes render and quality settings. qualityLevel and names have no setters, so through this
 * interface the level changes only by way of the level methods.
 */
namespace MelreTra.Platform;

public interface IRenderSettingsService
{
    int targetFrameRate { get; set; }

    Fix64 renderScale { get; set; }

    int qualityLevel { get; }

    string[] names { get; }

    int vSyncCount { get; set; }

    int antiAliasing { get; set; }

    bool realtimeReflectionProbes { get; set; }

    Fix64 shadowDistance { get; set; }

    /// <summary>
    /// SetQualityLevel defaults applyExpensiveChanges to true, while IncreaseLevel and
    /// DecreaseLevel default it to false.
    /// </summary>
    void SetQualityLevel(
        int index,
        bool applyExpensiveChanges = true);

    void IncreaseLevel(
        bool applyExpensiveChanges = false);

    void DecreaseLevel(
        bool applyExpensiveChanges = false);
}
