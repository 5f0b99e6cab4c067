/*
 * Tears down a player scene stage. It unregisters and destroys every scene the manager reports
 * loaded, awaits an optional content release, then disposes an optional service owner. Each step's
 * failure is recorded so the later steps still run, and the failures surface together as one
 * AggregateException. DisposeAsync starts this teardown only once and gives every caller the same
 * task. Dispose finishes an already completed teardown on the calling thread; otherwise it watches
 * the pending teardown in the background and sends any failure to diagnostics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelreTra.DependencyInjection;
using MelreTra.SceneManagement;

namespace MelreTra.Player;

public sealed class PlayerSceneStage : IDisposable
{
    private readonly Func<BValueTask>? _releaseContent;
    private readonly IDisposable? _serviceOwner;
    private readonly PlayerRuntimeDiagnostics _diagnostics;
    /// <summary>
    /// Null until the first disposal request; afterwards this is the single teardown task shared by
    /// all callers.
    /// </summary>
    private BTask? _disposal;

    public PlayerSceneStage(
        IServiceProvider services,
        ISceneRuntimeFactory sceneRuntimeFactory,
        IRuntimeSceneManager sceneManager,
        string scenePath,
        Func<BValueTask>? releaseContent = null,
        IDisposable? serviceOwner = null,
        PlayerRuntimeDiagnostics? diagnostics = null)
    {
        Services = services ?? throw new ArgumentNullException(nameof(services));
        SceneRuntimeFactory = sceneRuntimeFactory ?? throw new ArgumentNullException(nameof(sceneRuntimeFactory));
        SceneManager = sceneManager ?? throw new ArgumentNullException(nameof(sceneManager));
        ArgumentException.ThrowIfNullOrWhiteSpace(scenePath);
        ScenePath = scenePath;
        _releaseContent = releaseContent;
        _serviceOwner = serviceOwner;
        _diagnostics = diagnostics ?? PlayerRuntimeDiagnostics.Default;
    }

    public IServiceProvider Services { get; }
    public ISceneRuntimeFactory SceneRuntimeFactory { get; }
    public IRuntimeSceneManager SceneManager { get; }
    public string ScenePath { get; }

    public BValueTask DisposeAsync()
    {
        // Repeat calls, including those made while teardown is still running, return the existing
        // task so the teardown runs once.
        if (_disposal is not null)
            return new BValueTask(_disposal);
        var completion = new BTaskCompletionSource();
        _disposal = completion.Task;
        // The returned task is discarded because DisposeCoreAsync routes every exception into the
        // completion source.
        _ = DisposeCoreAsync(completion);
        return new BValueTask(_disposal);
    }

    public void Dispose()
    {
        BTask disposal = DisposeAsync().AsBTask();
        // A finished teardown goes straight to PlayerExecution.Complete; a pending one is observed
        // asynchronously, and its failure is logged under PLAYER_STAGE_STOP instead of reaching
        // the caller.
        if (disposal.IsCompleted)
        {
            PlayerExecution.Complete(disposal);
            return;
        }

        _ = ObserveDisposalAsync(disposal);
    }

    private async BTask DisposeCoreAsync(BTaskCompletionSource completion)
    {
        try
        {
            List<Exception>? failures = null;
            Scene[] scenes = Array.Empty<Scene>();
            // If the scene list cannot be read, the failure is recorded and no scenes are
            // unregistered, but content release and service disposal still run.
            try { scenes = SceneManager.LoadedScenes.ToArray(); }
            catch (Exception exception) { (failures ??= new()).Add(exception); }
            foreach (Scene scene in scenes)
            {
                try
                {
                    SceneManager.UnregisterScene(scene, destroy: true);
                }
                catch (Exception exception)
                {
                    (failures ??= new()).Add(exception);
                }
            }
            try { if (_releaseContent is not null) await _releaseContent(); }
            catch (Exception exception) { (failures ??= new()).Add(exception); }
            try { _serviceOwner?.Dispose(); }
            catch (Exception exception) { (failures ??= new()).Add(exception); }
            if (failures is { Count: > 0 })
                throw new AggregateException("Player scene stage shutdown failed.", failures);
            completion.SetResult();
        }
        catch (Exception exception)
        {
            // The completion faults with either the aggregate of step failures or any unexpected
            // exception, so awaiting callers see the error.
            completion.SetException(exception);
        }
    }

    private async BValueTask ObserveDisposalAsync(BTask operation)
    {
        try
        {
            await operation;
        }
        catch (Exception exception)
        {
            _diagnostics.Failure("PLAYER_STAGE_STOP", exception);
        }
    }
}
