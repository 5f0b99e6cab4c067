using MelreTra.DependencyInjection;
using MelreTra.Player.HotUpdate;
using MelreTra.SceneManagement;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace MelreTra.Player;

/// <summary>The runtime modules built into this Player: the content workflow for development projects.</summary>
internal static class PlayerRuntimeModules
{
    private static int _initialized;

    internal static void Initialize()
    {
        if (Interlocked.Exchange(ref _initialized, 1) == 0)
            PlayerHostRegistry.RegisterContentWorkflow(new DevelopmentContentWorkflow());
    }
}

public static class PlayerRuntimeServiceCollectionExtensions
{
    /// <summary>
    /// The scene services the Player's sessions resolve, and the managed-code runtimes that load a
    /// project's release, unless the host registered its own.
    /// </summary>
    public static IServiceCollection AddMelreTraPlayerRuntimeServices(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        services.TryAddSingleton<IRuntimeSceneManager, RuntimeSceneManager>();
        services.TryAddSingleton<ISceneRuntimeFactory, SceneRuntimeFactory>();
        services.TryAddSingleton<IManagedCodeRuntimeFactory, ManagedCodeRuntimeFactory>();
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IManagedCodeRuntimeProvider, CoreClrManagedCodeRuntimeProvider>());
        return services;
    }
}

/// <summary>
/// Startup phases and failures of the Player, written to the engine log (and so to the player
/// log) as "MELRETRA_PLAYER_PHASE|name|detail" and "MELRETRA_PLAYER_FAILURE|phase|exception".
/// </summary>
public sealed class PlayerRuntimeDiagnostics
{
    public static PlayerRuntimeDiagnostics Default { get; } = new();

    public void Phase(string name, string? detail)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        Debug.Log($"MELRETRA_PLAYER_PHASE|{name}|{detail}");
    }

    public void Failure(string phase, Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        Debug.LogError($"MELRETRA_PLAYER_FAILURE|{phase}|{exception}");
    }
}
