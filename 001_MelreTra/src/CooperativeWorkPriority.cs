/*
 * Three work priority levels, numbered from Background 0 to Realtime 2.
 */
namespace MelreTra;

public enum CooperativeWorkPriority
{
    Background = 0,
    Normal = 1,
    Realtime = 2,
}
