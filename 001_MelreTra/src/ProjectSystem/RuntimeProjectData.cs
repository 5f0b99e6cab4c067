/*
 * Project identity and startup defaults: a display name, a startup scene and an assets folder,
 * both resolved against the workspace root, the fixed time step kept as text, and window options.
 */
namespace MelreTra.ProjectSystem;

/// <summary>Editor-neutral project identity and startup source contract.</summary>
public class RuntimeProjectData
{
    public string Name { get; set; } = "MelreTra Game";
    public string StartupScene { get; set; } = "Assets/Scenes/Main.scene.yaml";
    public string AssetsDirectory { get; set; } = "Assets";
    public string FixedDeltaTime { get; set; } = "0.02";
    public WindowData Window { get; set; } = new();
}
