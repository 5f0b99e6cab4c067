namespace MelreTra.Hosting;

/// <summary>
/// Describes one frame of scene activity supplied by a host.
/// </summary>
/// <param name="Scenes">Loaded scene runtimes, including any supplementary scenes.</param>
/// <param name="ActiveScene">Scene used for lighting and for drawables without an explicit owner.</param>
/// <param name="DrawUi">Whether screen-space UI should be drawn after the scene.</param>
public readonly record struct HostSceneFrame(
    IReadOnlyList<Scene> Scenes,
    Scene ActiveScene,
    bool DrawUi = true);
