/*
 * Orders scene runtime phases from 0 to 9, with Count at 10, equal to the number of phases before
 * it.
 */
namespace MelreTra;

public enum SceneRuntimePhase
{
    FrameBeginSystems = 0,
    FrameEndSystems = 1,
    LifecycleBegin = 2,
    BehaviourStart = 3,
    BeforeUpdateSystems = 4,
    FixedUpdate = 5,
    BehaviourUpdate = 6,
    UpdateSystems = 7,
    LateUpdate = 8,
    LifecycleEnd = 9,
    Count = 10,
}

/// <summary>
/// A mutable struct of public fields for a sequence, a start value, a phase and a previous kernel
/// phase; as a struct, it is copied on assignment.
/// </summary>
public struct SceneRuntimeTickToken
{
    public long Sequence;
    public long Started;
    public SceneRuntimePhase Phase;
    public int PreviousKernelPhase;
}
