using MelreTra.SceneManagement;
using Microsoft.Extensions.DependencyInjection;

namespace MelreTra.Tests;

public class SceneRuntimeTests
{
    private sealed class SceneMarker;

    private sealed class RecordingSystem(List<string> log, string label, int position) : ISceneRuntimeSystem, IRuntimeFrameSystem
    {
        public int order => position;
        public string frameGroupId => "recording";
        public void Start(Scene scene) => log.Add($"{label}.Start:{RuntimeServices.GetService<SceneMarker>() is not null}");
        public void BeforeUpdate(Scene scene, Fix64 deltaTime) => log.Add($"{label}.BeforeUpdate");
        public void FixedUpdate(Scene scene, Fix64 fixedDeltaTime) => log.Add($"{label}.Fixed");
        public void Update(Scene scene, Fix64 deltaTime) => log.Add($"{label}.Update:{deltaTime}");
        public void Stop(Scene scene) => log.Add($"{label}.Stop");
        public void BeginFrame(IReadOnlyList<Scene> scenes, Fix64 deltaTime) => log.Add($"Begin:{scenes.Count}");
        public void EndFrame(IReadOnlyList<Scene> scenes, Fix64 deltaTime) => log.Add("End");
    }

    [Fact]
    public void A_scene_runtime_runs_its_systems_in_order_with_fixed_steps()
    {
        var log = new List<string>();
        RuntimeSystemRegistry.Register(_ => new RecordingSystem(log, "B", position: 1));
        RuntimeSystemRegistry.Register(_ => new OtherSystem(log));
        RuntimeSystemRegistry.Register(_ => new DisabledSystem(log));
        RuntimePackageState.SetEnabled("disabled.package", false);
        try
        {
            var services = new ServiceCollection().AddSingleton(new SceneMarker()).BuildServiceProvider();
            var scene = new Scene("Main", services);
            var runtime = new SceneRuntime(scene);
            Time.Reset();
            Time.fixedDeltaTime = Fix64.Parse("0.02");
            runtime.Start();
            Assert.True(SceneRuntime.IsRunningScene(scene));
            SceneRuntime.TickAll([runtime], Fix64.Parse("0.05"));
            SceneRuntime.TickAll([runtime], Fix64.Parse("0.05"));
            runtime.Stop();
            Assert.False(SceneRuntime.IsRunningScene(scene));
            Assert.Null(SceneRuntime.currentScene);
            Assert.Equal(
                ["A.Start", "B.Start:True",
                 "Begin:1", "A.BeforeUpdate", "B.BeforeUpdate", "A.Fixed", "B.Fixed", "A.Fixed", "B.Fixed", "A.Update", $"B.Update:{Fix64.Parse("0.05")}", "End",
                 "Begin:1", "A.BeforeUpdate", "B.BeforeUpdate", "A.Fixed", "B.Fixed", "A.Fixed", "B.Fixed", "A.Fixed", "B.Fixed", "A.Update", $"B.Update:{Fix64.Parse("0.05")}", "End",
                 "B.Stop", "A.Stop"],
                log);
            Assert.Equal(2, Time.frameCount);
        }
        finally
        {
            RuntimeSystemRegistry.UnregisterAssembly(typeof(SceneRuntimeTests).Assembly);
            RuntimePackageState.SetEnabled("disabled.package", true);
        }
    }

    private sealed class OtherSystem(List<string> log) : ISceneRuntimeSystem
    {
        public int order => -1;
        public void Start(Scene scene) => log.Add("A.Start");
        public void BeforeUpdate(Scene scene, Fix64 deltaTime) => log.Add("A.BeforeUpdate");
        public void FixedUpdate(Scene scene, Fix64 fixedDeltaTime) => log.Add("A.Fixed");
        public void Update(Scene scene, Fix64 deltaTime) => log.Add("A.Update");
        public void Stop(Scene scene) => log.Add("A.Stop");
    }

    private sealed class DisabledSystem(List<string> log) : ISceneRuntimeSystem
    {
        public string packageId => "disabled.package";
        public void Start(Scene scene) => log.Add("Disabled.Start");
    }

    [Fact]
    public void The_scene_manager_tracks_loaded_scenes_and_the_active_one()
    {
        var manager = new RuntimeSceneManager();
        var events = new List<string>();
        manager.SceneLoaded += (scene, mode) => events.Add($"loaded {scene.name} {mode}");
        manager.SceneUnloaded += scene => events.Add($"unloaded {scene.name}");
        manager.ActiveSceneChanged += (previous, active) => events.Add($"active {previous.name}->{active?.name}");
        var a = new Scene("A");
        var b = new Scene("B");
        var c = new Scene("C");
        manager.RegisterScene(a, LoadSceneMode.Single);
        manager.RegisterScene(b, LoadSceneMode.Additive);
        Assert.Same(a, manager.ActiveScene);
        manager.SetActiveScene(b);
        manager.UnregisterScene(b, destroy: true);
        Assert.True(b.isDestroyed);
        Assert.Same(a, manager.ActiveScene);
        Assert.Throws<InvalidOperationException>(() => manager.RegisterScene(a, LoadSceneMode.Additive));
        manager.RegisterScene(c, LoadSceneMode.Single);
        Assert.True(a.isDestroyed);
        Assert.Equal([c], manager.LoadedScenes);
        Assert.Equal(
            ["loaded A Single", "loaded B Additive", "active A->B", "active B->A", "unloaded B",
             "loaded C Single", "active A->C", "unloaded A"],
            events);

        var unload = manager.UnloadSceneAsync(c);
        for (int frame = 0; frame < 3 && !unload.isDone; frame++) BTaskScheduler.Main.Tick(TimeSpan.FromMilliseconds(16));
        Assert.True(unload.succeeded);
        Assert.Empty(manager.LoadedScenes);
        Assert.Null(manager.ActiveScene);
    }

    [Fact]
    public void Destroying_a_scene_destroys_its_objects_and_their_components()
    {
        var scene = new Scene("Level");
        var parent = new GameObject("Parent", scene);
        var child = new GameObject("Child");
        child.transform.SetParent(parent.transform);
        Assert.Same(scene, child.scene);
        Assert.Equal([parent], scene.GetRootGameObjects());
        Assert.Throws<InvalidOperationException>(() => parent.transform.SetParent(child.transform));
        child.transform.localPosition = new Vector2(1, 0);
        parent.transform.localPosition = new Vector2(2, 3);
        Assert.Equal(new Vector2(3, 3), child.transform.position);
        BObject.DestroyImmediate(scene);
        Assert.True(parent.isDestroyed && child.isDestroyed && child.transform.isDestroyed);
        Assert.Empty(scene.gameObjects);
    }
}
