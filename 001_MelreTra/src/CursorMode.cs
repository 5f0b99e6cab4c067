/*
 * Two cursor modes, with Auto as the zero default value.
 */
namespace MelreTra;

public enum CursorMode
{
    Auto = 0,
    ForceSoftware = 1,
}
