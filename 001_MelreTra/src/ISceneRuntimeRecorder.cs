/*
 * Recorder contract for scene runtime frames: BeginFrame and EndFrame take a sequence number,
 * ticks and kernels carry the token their Begin call returns, and callbacks and frame systems hand
 * back a long start value for the matching End call. Record methods note counts or single events,
 * and LastFrame exposes frame statistics.
 */
namespace MelreTra;

public interface ISceneRuntimeRecorder
{
    bool Enabled { get; set; }
    SceneRuntimeFrameStatistics LastFrame { get; }
    void BeginFrame(long sequence);
    void EndFrame(long sequence);
    SceneRuntimeTickToken BeginTick(int systems);
    void MoveTick(ref SceneRuntimeTickToken token, SceneRuntimePhase phase);
    void CompleteTick(ref SceneRuntimeTickToken token);
    void RecordDispatchCount(int count);
    void RecordFixedStep();
    void RecordFixedCallback();
    void RecordUpdateCallback();
    void RecordLateCallback();
    long StartFrameSystems();
    long StartCallback();
    void EndCallback(long started, object target, string callback);
    void EndFrameSystems(long started, bool begin);
    SceneRuntimeKernelToken BeginKernel(string name);
    void EndKernel(SceneRuntimeKernelToken token);
}
