/*
 * Pushes a render target for the span of a using block and undoes it on Dispose. Devices
 * implementing the scope interface get a token-based state push that is later popped with that
 * same token; other devices return a disposable from PushRenderTarget, which is disposed instead.
 */
namespace MelreTra.Rendering.Rhi;

public readonly struct GraphicsRenderTargetScope : IDisposable
{
    private readonly IGraphicsRenderTargetScopeDevice? _device;
    private readonly IDisposable? _fallback;
    private readonly long _token;

    private GraphicsRenderTargetScope(IGraphicsRenderTargetScopeDevice device, long token)
    {
        _device = device;
        _token = token;
    }

    private GraphicsRenderTargetScope(IDisposable fallback)
    {
        _fallback = fallback;
    }

    public static GraphicsRenderTargetScope Push(
        IGraphicsDevice device,
        IGraphicsRenderTarget? renderTarget)
    {
        ArgumentNullException.ThrowIfNull(device);
        // A null target gives a default scope whose Dispose does nothing, since both fields stay
        // null.
        if (renderTarget is null) return default;
        if (device is not IGraphicsRenderTargetScopeDevice lease)
            return new GraphicsRenderTargetScope(device.PushRenderTarget(renderTarget));
        return new GraphicsRenderTargetScope(lease, lease.PushRenderTargetState(renderTarget));
    }

    public void Dispose()
    {
        if (_device is not null) _device.PopRenderTargetState(_token);
        else _fallback?.Dispose();
    }
}
