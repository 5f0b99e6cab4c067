/*
 * Creates an input context bound to a given host window.
 */
namespace MelreTra.Hosting;

public interface IHostInputContextFactory
{
    IHostInputContext Create(IHostWindow window);
}
