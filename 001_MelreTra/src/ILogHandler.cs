/*
 * Log sink that takes a formatted message with an optional context, or an exception.
 */
namespace MelreTra;

public interface ILogHandler
{
    void LogFormat(LogType logType, BObject? context, string format, params object[] args);
    void LogException(Exception exception, BObject? context);
}
