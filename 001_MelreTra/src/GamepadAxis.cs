/*
 * Six gamepad axes: X and Y for each stick, then both triggers.
 */
namespace MelreTra;

public enum GamepadAxis
{
    LeftStickX = 0,
    LeftStickY = 1,
    RightStickX = 2,
    RightStickY = 3,
    LeftTrigger = 4,
    RightTrigger = 5,
}
