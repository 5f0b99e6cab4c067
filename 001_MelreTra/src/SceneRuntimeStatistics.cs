namespace MelreTra;

/// <summary>
/// Summarizes a complete frame observed by the runtime recorder.
/// </summary>
/// <param name="FrameCount">Complete frames recorded.</param>
/// <param name="SceneCount">Loaded scenes.</param>
/// <param name="SceneSystemCount">Loaded scene systems.</param>
/// <param name="EnabledBehaviourCount">Enabled behaviours.</param>
/// <param name="FixedStepCount">Fixed lifecycle steps executed this frame.</param>
/// <param name="BehaviourUpdateCalls">Enabled Update callbacks.</param>
/// <param name="FixedUpdateCalls">Enabled FixedUpdate callbacks.</param>
/// <param name="LateUpdateCalls">Enabled LateUpdate callbacks.</param>
/// <param name="AllocatedBytes">
/// Thread managed-allocation delta. This is runtime-wide, not exclusive to the
/// recorded phase.
/// </param>
/// <param name="TotalMilliseconds">Frame execution duration.</param>
/// <param name="FrameBeginSystemsMilliseconds">Frame-scoped begin systems.</param>
/// <param name="FrameEndSystemsMilliseconds">Frame-scoped end systems.</param>
/// <param name="LifecycleBeginMilliseconds">Loaded scene-begin systems.</param>
/// <param name="BehaviourStartMilliseconds">Behaviour Start work.</param>
/// <param name="BeforeUpdateSystemsMilliseconds">BeforeUpdate system dispatch.</param>
/// <param name="FixedUpdateMilliseconds">FixedUpdate work, including systems.</param>
/// <param name="BehaviourUpdateMilliseconds">Update callbacks, excluding systems.</param>
/// <param name="UpdateSystemsMilliseconds">Update system dispatch.</param>
/// <param name="LateUpdateMilliseconds">LateUpdate work, including systems.</param>
/// <param name="LifecycleEndMilliseconds">Loaded scene-end systems.</param>
/// <param name="Callbacks">Frame callback executions. Nested, not exclusive.</param>
/// <param name="Kernels">Inclusive kernel timing and attribution.</param>
public readonly record struct SceneRuntimeFrameStatistics(
    long FrameCount,
    int SceneCount,
    int SceneSystemCount,
    int EnabledBehaviourCount,
    int FixedStepCount,
    int BehaviourUpdateCalls,
    int FixedUpdateCalls,
    int LateUpdateCalls,
    long AllocatedBytes,
    double TotalMilliseconds,
    double FrameBeginSystemsMilliseconds,
    double FrameEndSystemsMilliseconds,
    double LifecycleBeginMilliseconds,
    double BehaviourStartMilliseconds,
    double BeforeUpdateSystemsMilliseconds,
    double FixedUpdateMilliseconds,
    double BehaviourUpdateMilliseconds,
    double UpdateSystemsMilliseconds,
    double LateUpdateMilliseconds,
    double LifecycleEndMilliseconds,
    SceneRuntimeCallbackStatistics[] Callbacks,
    SceneRuntimeKernelStatistics[] Kernels);

/// <summary>
/// Summarizes one behaviour callback observed within a runtime frame.
/// </summary>
/// <remarks>
/// <see cref="AllocatedBytes"/> is a thread allocation-counter delta and can
/// include unrelated managed work running on the same thread.
/// </remarks>
public readonly record struct SceneRuntimeCallbackStatistics(
    string Behaviour,
    string Callback,
    long Calls,
    double Milliseconds,
    long AllocatedBytes);

/// <summary>
/// Summarizes one bounded runtime or behaviour kernel observed within a
/// frame.
/// </summary>
/// <param name="Kernel">Kernel identifier.</param>
/// <param name="Phase">Engine lifecycle phase.</param>
/// <param name="Calls">Completed kernel entries in the frame.</param>
/// <param name="Ticks">Raw timer duration.</param>
/// <param name="Milliseconds">Inclusive duration.</param>
/// <param name="AllocatedBytes">Managed thread-allocation counter delta.</param>
/// <remarks>
/// Nested kernel calls are inclusive.
/// </remarks>
public readonly record struct SceneRuntimeKernelStatistics(
    string Kernel,
    string Phase,
    long Calls,
    long Ticks,
    double Milliseconds,
    long AllocatedBytes);
