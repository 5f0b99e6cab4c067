/*
 * Tracks native allocations: Register returns a long, and Resize and Release each take a long id.
 */
namespace MelreTra.Instrumentation;

public interface INativeMemoryRecorder
{
    long Register(
        string category,
        string label,
        long bytes);

    void Resize(
        long id,
        long bytes);

    void Release(
        long id);

    NativeAllocation[] Snapshot();
}
