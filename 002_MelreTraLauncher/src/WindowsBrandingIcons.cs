using System.Runtime.InteropServices;

namespace MelreTra.Tools;

/// <summary>
/// Groups a window's taskbar button under the Hub's application id on Windows; elsewhere there is
/// no taskbar grouping to set and it does nothing.
/// </summary>
internal sealed class WindowsBrandingIcons : IDisposable
{
    internal WindowsBrandingIcons(IntPtr window, string applicationId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(applicationId);
        if (OperatingSystem.IsWindows() && window != IntPtr.Zero) _ = SetCurrentProcessExplicitAppUserModelID(applicationId);
    }

    public void Dispose()
    {
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);
}
