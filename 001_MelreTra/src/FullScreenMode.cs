/*
 * Four display modes; the zero default is ExclusiveFullScreen, not Windowed.
 */
namespace MelreTra;

public enum FullScreenMode
{
    ExclusiveFullScreen = 0,
    FullScreenWindow = 1,
    MaximizedWindow = 2,
    Windowed = 3,
}
