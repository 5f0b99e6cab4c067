using System.Reflection;

namespace MelreTra;

/// <summary>
/// Runs one scene's runtime systems: Start once, then each frame BeforeUpdate, FixedUpdate at the
/// fixed step of <see cref="Time.fixedDeltaTime"/>, and Update; Stop in reverse order.
/// </summary>
public sealed class SceneRuntime
{
    private static readonly List<SceneRuntime> Running = [];
    private ISceneRuntimeSystem[] _systems = [];

    public SceneRuntime(Scene scene) => Scene = scene ?? throw new ArgumentNullException(nameof(scene));

    /// <summary>The scene whose systems are running right now, so its services resolve first.</summary>
    public static Scene? currentScene { get; private set; }

    public Scene Scene { get; }
    public bool IsRunning { get; private set; }

    public static bool IsRunningScene(Scene scene) => Running.Any(runtime => ReferenceEquals(runtime.Scene, scene));

    /// <summary>Creates the registered systems for the scene and starts them in their order.</summary>
    public void Start()
    {
        if (IsRunning) return;
        Scene.ThrowIfDestroyed();
        _systems = RuntimeSystemRegistry.CreateSystems(Scene.Services);
        IsRunning = true;
        Running.Add(this);
        Run(static (system, scene) => system.Start(scene));
    }

    /// <summary>Stops the systems in reverse order and releases them.</summary>
    public void Stop()
    {
        if (!IsRunning) return;
        IsRunning = false;
        Running.Remove(this);
        var systems = _systems;
        _systems = [];
        using (Enter(Scene))
            for (int index = systems.Length - 1; index >= 0; index--)
            {
                systems[index].Stop(Scene);
                (systems[index] as IDisposable)?.Dispose();
            }
    }

    /// <summary>
    /// Advances every running scene by one frame: frame systems begin, then each scene's systems
    /// run their phases, then frame systems end. One frame system runs per frame group.
    /// </summary>
    public static void TickAll(IReadOnlyList<SceneRuntime> runtimes, Fix64 deltaTime)
    {
        ArgumentNullException.ThrowIfNull(runtimes);
        var active = runtimes.Where(static runtime => runtime.IsRunning && runtime.Scene.isCreated).ToArray();
        int fixedSteps = Time.Advance(deltaTime);
        Scene[] scenes = [.. active.Select(static runtime => runtime.Scene)];
        var frameSystems = active.SelectMany(static runtime => runtime._systems.OfType<IRuntimeFrameSystem>())
            .GroupBy(static system => system.frameGroupId, StringComparer.Ordinal)
            .Select(static group => group.First()).ToArray();
        SceneRuntimeDiagnostics.BeginFrame(Time.frameCount);
        foreach (var system in frameSystems) system.BeginFrame(scenes, deltaTime);
        foreach (var runtime in active) runtime.Tick(deltaTime, fixedSteps);
        foreach (var system in frameSystems) system.EndFrame(scenes, deltaTime);
        SceneRuntimeDiagnostics.EndFrame(Time.frameCount);
    }

    private void Tick(Fix64 deltaTime, int fixedSteps)
    {
        var sample = SceneRuntimeDiagnostics.BeginTick(_systems.Length);
        sample.MoveTo(SceneRuntimePhase.BeforeUpdateSystems);
        Run((system, scene) => system.BeforeUpdate(scene, deltaTime));
        sample.MoveTo(SceneRuntimePhase.FixedUpdate);
        for (int step = 0; step < fixedSteps && IsRunning; step++)
        {
            SceneRuntimeDiagnostics.RecordFixedStep();
            Run(static (system, scene) => system.FixedUpdate(scene, Time.fixedDeltaTime));
        }
        sample.MoveTo(SceneRuntimePhase.UpdateSystems);
        Run((system, scene) => system.Update(scene, deltaTime));
        sample.Complete();
    }

    private void Run(Action<ISceneRuntimeSystem, Scene> hook)
    {
        using (Enter(Scene))
            foreach (var system in _systems)
            {
                // A hook can stop this runtime; the systems after it then no longer run.
                if (!IsRunning) return;
                hook(system, Scene);
            }
    }

    private static CurrentSceneScope Enter(Scene scene)
    {
        var previous = currentScene;
        currentScene = scene;
        return new CurrentSceneScope(previous);
    }

    private readonly struct CurrentSceneScope(Scene? previous) : IDisposable
    {
        public void Dispose() => currentScene = previous;
    }
}

/// <summary>The scene runtime systems that packages and programs register; each scene runtime creates its own instances.</summary>
public static class RuntimeSystemRegistry
{
    private static readonly List<RuntimeSystemFactoryRegistration> Registrations = [];

    /// <summary>Registers a system type; registering the same type again replaces its factory.</summary>
    public static void Register<TSystem>(Func<IServiceProvider, TSystem> factory) where TSystem : ISceneRuntimeSystem
    {
        ArgumentNullException.ThrowIfNull(factory);
        lock (Registrations)
        {
            Registrations.RemoveAll(static registration => registration.SystemType == typeof(TSystem));
            Registrations.Add(new(typeof(TSystem), services => factory(services), typeof(TSystem).Assembly));
        }
    }

    /// <summary>Systems of enabled packages, ordered by their order and then by registration.</summary>
    internal static ISceneRuntimeSystem[] CreateSystems(IServiceProvider services)
    {
        RuntimeSystemFactoryRegistration[] registrations;
        lock (Registrations) registrations = [.. Registrations];
        return [.. registrations.Select(registration => registration.Factory(services))
            .Where(static system => RuntimePackageState.IsEnabled(system.packageId))
            .OrderBy(static system => system.order)];
    }

    public static void UnregisterAssembly(Assembly assembly)
    {
        lock (Registrations) Registrations.RemoveAll(registration => registration.Owner == assembly);
    }
}
