/*
 * Runtime platforms, with separate player and editor values numbered 0 to 8.
 */
namespace MelreTra;

public enum RuntimePlatform
{
    WindowsPlayer = 0,
    LinuxPlayer = 1,
    OSXPlayer = 2,
    WindowsEditor = 3,
    LinuxEditor = 4,
    OSXEditor = 5,
    AndroidPlayer = 6,
    IPhonePlayer = 7,
    WebGLPlayer = 8,
}
