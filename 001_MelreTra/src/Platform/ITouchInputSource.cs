/*
 * A disposable touch source, polled with the framebuffer size and a frame delta time.
 */
using System;

namespace MelreTra.Platform;

public interface ITouchInputSource : IDisposable
{
    Touch[] Poll(int framebufferWidth, int framebufferHeight, Fix64 deltaTime);
}
