/*
 * Contract for running cancellable work as a Task, with an IsSupported flag beside it.
 */
namespace MelreTra;

public interface IBackgroundWorkExecutor
{
    bool IsSupported { get; }
    Task<T> Run<T>(Func<CancellationToken, T> work, CancellationToken cancellationToken);
}
