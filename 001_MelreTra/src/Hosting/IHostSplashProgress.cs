using System;

namespace MelreTra.Hosting;

/// <summary>
/// Splash screen state read by the presenter each frame.
/// </summary>
public interface IHostSplashProgress
{
    global::System.Single LogoOpacity { get; }

    global::System.Single Progress { get; }

    global::System.Boolean ShowProgressBar { get; }

    void RestartPresentation();

    /// <summary>
    /// Reports the progress value actually shown, which can lag behind Progress.
    /// </summary>
    void ConfirmProgressPresented(
        global::System.Single displayedProgress);
}
