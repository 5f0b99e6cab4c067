/*
 * Log severities, with Info as the zero default, then Warning and Error.
 */
namespace MelreTra;

public enum LogType
{
    Info = 0,
    Warning = 1,
    Error = 2,
}
