/*
 * Four task states: Pending, plus succeeded, canceled and faulted outcomes.
 */
namespace MelreTra;

public enum BTaskStatus
{
    Pending = 0,
    Succeeded = 1,
    Canceled = 2,
    Faulted = 3,
}
