using System;

namespace MelreTra.Rendering.Rhi;

/// <summary>Marks one pass in the current GPU frame.</summary>
public interface IGraphicsPassTimingSource
{
    /// <summary>
    /// Dispose the returned scope to end the pass; nested scopes must be disposed in reverse order.
    /// </summary>
    IDisposable BeginGpuPass(string name);
}
