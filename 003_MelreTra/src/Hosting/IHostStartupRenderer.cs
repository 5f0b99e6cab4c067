namespace MelreTra.Hosting;

// Draws the host's startup frame with the given progress.
public interface IHostStartupRenderer : IDisposable
{
    /// <summary>
    /// Size is passed on every call, so it may change between frames.
    /// </summary>
    void Render(int width, int height, HostStartupProgress progress);
}
