/*
 * Begins named profiler samples and returns a long token; EndSample has one overload without that
 * token and one with it.
 */
namespace MelreTra.Profiling;

public interface IProfilerRecorder
{
    long BeginSample(
        string category,
        string name,
        bool captureCallstacks);

    void EndSample();

    void EndSample(
        long token);
}
