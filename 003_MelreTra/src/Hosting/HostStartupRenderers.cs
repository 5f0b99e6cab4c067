using MelreTra.Rendering.Rhi;

namespace MelreTra.Hosting;

/// <summary>Holds the startup renderer factory registered by the loaded modules.</summary>
public static class HostStartupRenderers
{
    /// <summary>
    /// Set by the loaded modules; the last assignment wins.
    /// </summary>
    public static Func<IGraphicsDevice, IHostStartupRenderer>? Factory { get; set; }

    /// <summary>
    /// Throws when no factory is set or the factory returns null.
    /// </summary>
    public static IHostStartupRenderer Create(IGraphicsDevice device)
        => Factory?.Invoke(device) ??
            throw new InvalidOperationException("No startup presentation provider was registered by the loaded modules.");
}
