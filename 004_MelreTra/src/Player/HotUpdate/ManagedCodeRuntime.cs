/*
 * Abstractions for loading managed code releases: a provider reports its runtime kind, whether it
 * is available and why not, and creates runtimes; a factory builds a runtime from a request; a
 * runtime loads a release asynchronously and is disposed asynchronously.
 */
using MelreTra.Build;

namespace MelreTra.Player.HotUpdate;

public interface IManagedCodeRuntime
{
    ManagedCodeRuntimeKind Kind { get; }

    bool IsLoaded { get; }

    BValueTask<ManagedCodeLoadResult> LoadAsync(
        ManagedCodeRelease release,
        BCancellationToken cancellationToken = default);

    BValueTask DisposeAsync();
}

public interface IManagedCodeRuntimeFactory
{
    IManagedCodeRuntime CreateRuntime(ManagedCodeRuntimeRequest request);
}

public interface IManagedCodeRuntimeProvider
{
    ManagedCodeRuntimeKind Kind { get; }

    bool IsAvailable { get; }

    string? UnavailableReason { get; }

    IManagedCodeRuntime CreateRuntime();
}
