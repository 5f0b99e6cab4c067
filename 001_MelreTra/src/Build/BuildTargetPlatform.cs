/*
 * Enumerates build target platforms, with explicit values from Windows at 0 through Web at 5.
 */
namespace MelreTra.Build;

public enum BuildTargetPlatform
{
    Windows = 0,
    Linux = 1,
    MacOS = 2,
    Android = 3,
    IOS = 4,
    Web = 5,
}
