namespace MelreTra.Player;

/// <summary>Runtime artifact backed by the AOT static initializer registry.</summary>
public interface IPlayerRuntimeContent
{
    PlayerSceneStage InitialStage { get; }
    BValueTask DisposeAsync();
    /// <summary>Optional frame-level owner for explicit scene-stage transitions.</summary>
    IPlayerStageTransitionFlow? TransitionFlow => null;
    /// <summary>
    /// Commit deferred startup only after the removable startup scene was created, readied
    /// and registered, but before it is disposed and before the new persistent stage is
    /// presented. This preserves ordered asset and side-effect ownership.
    /// </summary>
    BValueTask CommitStartupAsync(BCancellationToken cancellationToken = default)
        => BValueTask.CompletedTask;
    /// <summary>
    /// Release only transaction-owned deferred startup resources before a failed startup
    /// scene is disposed. Re-entrant imports and events must remain guarded by the provider.
    /// </summary>
    BValueTask RollbackStartupAsync(Exception failure, BCancellationToken cancellationToken = default)
        => BValueTask.CompletedTask;
    /// <summary>Prepares, but does not register, a pending stage transaction.</summary>
    BValueTask<PlayerSceneStage> PrepareTransitionAsync(BCancellationToken cancellationToken = default)
        => throw new NotSupportedException("This content provider has no additional runtime stage.");
    /// <summary>Promotes an already registered pending stage; must not allocate replacement resources.</summary>
    PlayerSceneStage CommitTransition(PlayerSceneStage next)
        => throw new NotSupportedException("This content provider has no additional runtime stage.");
    /// <summary>Disposes only a stage that has not been registered as active.</summary>
    BValueTask AbortTransitionAsync(PlayerSceneStage next)
        => throw new NotSupportedException("This content provider has no additional runtime stage.");
    /// <summary>Release removed-stage assets only after the next stage is registered and live.</summary>
    BValueTask ReleasePreviousStageAsync(PlayerSceneStage previous)
        => previous.DisposeAsync();
}

/// <summary>Non-blocking owner for a queued stage transaction.</summary>
public interface IPlayerStageTransitionFlow
{
    bool TransitionRequested { get; }
    IPlayerStartupControl? StartupControl => null;
    void Start();
    void Pump();
    void ReportTransitionFailure(Exception failure);
}
