/*
 * Declares engine hooks: frame systems get begin and end calls over all scenes, and scene systems
 * get per-scene start, update and stop calls, each defaulting to doing nothing.
 */
namespace MelreTra;

public interface IRuntimeFrameSystem
{
    string frameGroupId { get; }

    void BeginFrame(IReadOnlyList<Scene> scenes, Fix64 deltaTime)
    {
    }

    void EndFrame(IReadOnlyList<Scene> scenes, Fix64 deltaTime)
    {
    }
}

public interface ISceneRuntimeSystem
{
    string packageId => string.Empty;
    int order => 0;

    void Start(Scene scene)
    {
    }

    void BeforeUpdate(Scene scene, Fix64 deltaTime)
    {
    }

    void FixedUpdate(Scene scene, Fix64 fixedDeltaTime)
    {
    }

    void Update(Scene scene, Fix64 deltaTime)
    {
    }

    void Stop(Scene scene)
    {
    }
}
