/*
 * Three cursor lock settings, with None as the zero default.
 */
namespace MelreTra;

public enum CursorLockMode
{
    None = 0,
    Locked = 1,
    Confined = 2,
}
