/*
 * Transform spaces: World is 0 and so the default, and Self is 1.
 */
namespace MelreTra;

public enum Space
{
    World = 0,
    Self = 1,
}
