/*
 * Units for diagnostic values, from plain numbers to milliseconds, bytes and percentages.
 */
namespace MelreTra.Instrumentation;

public enum RuntimeDiagnosticUnit
{
    Number = 0,
    Milliseconds = 1,
    Bytes = 2,
    Percentage = 3,
}
