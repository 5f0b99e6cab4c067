/*
 * Lists five operation states: Created and Running, then three outcomes.
 */
namespace MelreTra;

public enum AsyncOperationStatus
{
    Created = 0,
    Running = 1,
    Succeeded = 2,
    Failed = 3,
    Canceled = 4,
}
