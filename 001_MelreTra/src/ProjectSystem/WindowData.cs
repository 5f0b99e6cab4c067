/*
 * Project window defaults: a title, a 1280 by 720 size, and vsync on.
 */
namespace MelreTra.ProjectSystem;

public sealed class WindowData
{
    public string Title { get; set; } = "MelreTra Game";
    public int Width { get; set; } = 1280;
    public int Height { get; set; } = 720;
    public bool VSync { get; set; } = true;
}
