/*
 * Exposes splash logo opacity and progress as floats, with calls to restart the presentation and
 * confirm the progress value actually displayed.
 */
using System;

namespace MelreTra.Hosting;

public interface IHostSplashProgress
{
    float LogoOpacity { get; }

    float Progress { get; }

    bool ShowProgressBar { get; }

    void RestartPresentation();

    void ConfirmProgressPresented(float displayedProgress);
}
