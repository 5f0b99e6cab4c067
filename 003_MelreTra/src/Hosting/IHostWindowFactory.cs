/*
 * Creates a host window from the supplied window options.
 */
namespace MelreTra.Hosting;

public interface IHostWindowFactory
{
    IHostWindow Create(HostWindowOptions options);
}
