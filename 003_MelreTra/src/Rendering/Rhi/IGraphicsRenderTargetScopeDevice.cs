namespace MelreTra.Rendering.Rhi;

/// <summary>
/// Optional capability of graphics devices that save and restore backend state
/// around an offscreen render target. The returned token must be popped exactly
/// once through the same device.
/// </summary>
public interface IGraphicsRenderTargetScopeDevice
{
    /// <summary>Push one exclusive render target and save all backend state it may configure.</summary>
    long PushRenderTargetState(IGraphicsRenderTarget renderTarget);

    /// <summary>Pop a token previously returned by the same device.</summary>
    void PopRenderTargetState(long token);
}
