using MelreTra;

namespace OrbitGame;

/// <summary>A component of the game: turns its object at the speed its scene gives.</summary>
public sealed class Spinner : Component
{
    public Fix64 speed;
    public Fix64 angle;
}

/// <summary>The game's scene system: turns each spinner and logs it.</summary>
internal sealed class SpinnerSystem : ISceneRuntimeSystem
{
    public void Update(Scene scene, Fix64 deltaTime)
    {
        foreach (var spinner in scene.GetRootGameObjects().Select(static item => item.GetComponent<Spinner>()).OfType<Spinner>())
        {
            spinner.angle += spinner.speed * deltaTime;
            Debug.Log($"OrbitGame: {spinner.gameObject.name} spins at {spinner.speed}");
        }
    }
}

internal static class OrbitGameStartup
{
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void RegisterSystems() => RuntimeSystemRegistry.Register(static _ => new SpinnerSystem());
}
