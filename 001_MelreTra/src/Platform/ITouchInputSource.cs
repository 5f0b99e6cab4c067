using System;

namespace MelreTra.Platform;

/// <summary>
/// Poll needs the framebuffer size and frame delta so touch positions and timing can be computed
/// per frame.
/// </summary>
public interface ITouchInputSource : global::System.IDisposable
{
    global::MelreTra.Touch[] Poll(
        global::System.Int32 framebufferWidth,
        global::System.Int32 framebufferHeight,
        global::MelreTra.Fix64 deltaTime);
}
