using MelreTra.Instrumentation;
using MelreTra.Profiling;

namespace MelreTra.Tests;

public class DiagnosticsTests
{
    [Fact]
    public void Loop_guard_throws_past_the_scope_limit()
    {
        var counter = new LoopExecutionGuard.Counter();
        using (LoopExecutionGuard.BeginScope("Update", 3))
        {
            for (int i = 0; i < 3; i++) LoopExecutionGuard.Checkpoint(ref counter, "Game.cs", 10);
            var exception = Assert.Throws<LoopExecutionLimitException>(() => LoopExecutionGuard.Checkpoint(ref counter, "Game.cs", 10));
            Assert.Equal("Update", exception.EntryPoint);
            Assert.Equal(3, exception.IterationLimit);
        }
        for (int i = 0; i < 10; i++) LoopExecutionGuard.Checkpoint(ref counter, "Game.cs", 10);
    }

    [Fact]
    public void Diagnostic_registry_keeps_a_module_until_disposed()
    {
        var counter = new RuntimeDiagnosticCounter("frames", "Frames", RuntimeDiagnosticUnit.Number, () => 7);
        var registration = RuntimeDiagnosticRegistry.Register("test.module", "Test", counter);
        var module = Assert.Single(RuntimeDiagnosticRegistry.modules, item => item.Id == "test.module");
        Assert.Equal(7, module.Counters[0].Read());
        registration.Dispose();
        Assert.DoesNotContain(RuntimeDiagnosticRegistry.modules, item => item.Id == "test.module");
        Assert.Throws<ArgumentException>(() => RuntimeDiagnosticRegistry.Register("dup", "Dup", counter, counter));
    }

    private sealed class Recorder : IProfilerRecorder
    {
        public readonly List<string> Events = [];
        public long BeginSample(string category, string name, bool captureCallstacks) { Events.Add($"begin {category}/{name}"); return Events.Count; }
        public void EndSample() => Events.Add("end");
        public void EndSample(long token) => Events.Add($"end {token}");
    }

    [Fact]
    public void Profiler_markers_reach_the_registered_recorder()
    {
        var recorder = new Recorder();
        using (Profiler.RegisterRecorder(recorder))
        {
            var marker = new ProfilerMarker("Physics", " Step ");
            using (marker.Auto()) { }
            CustomSampler.Create("Custom").Begin();
            CustomSampler.Create("Custom").End();
        }
        new ProfilerMarker("Gone").Begin();
        Assert.Equal(["begin Physics/Step", "end 1", "begin Scripts/Custom", "end"], recorder.Events);
    }
}
