/*
 * Three status values for cooperative work: Continue, Blocked and Complete.
 */
namespace MelreTra;

public enum CooperativeWorkStatus
{
    Continue = 0,
    Blocked = 1,
    Complete = 2,
}
