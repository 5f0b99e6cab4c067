/*
 * Disposable host window that raises load, update, render, close and focus events, reports its
 * sizes and display state, and offers Run and Close.
 */
namespace MelreTra.Hosting;

public interface IHostWindow : IDisposable
{
    event Action Loaded;
    event Action<double> Updating;
    event Action<double> Rendering;
    event Action Closing;
    event Action<bool> FocusChanged;

    HostWindowSize Size { get; }
    HostWindowSize FramebufferSize { get; }
    bool IsFullscreen { get; }
    bool VSync { get; }

    void Run();
    void Close();
}
