/*
 * Disposable host input context that can be polled and apply cursor state.
 */
namespace MelreTra.Hosting;

public interface IHostInputContext : IDisposable
{
    void Poll();
    void ApplyCursorState();
}
