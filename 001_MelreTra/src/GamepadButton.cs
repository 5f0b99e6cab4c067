/*
 * Fifteen gamepad buttons numbered 0 to 14; face buttons use compass directions, and the four
 * D-pad directions come last.
 */
namespace MelreTra;

public enum GamepadButton
{
    South = 0,
    East = 1,
    West = 2,
    North = 3,
    LeftShoulder = 4,
    RightShoulder = 5,
    Back = 6,
    Start = 7,
    Home = 8,
    LeftStick = 9,
    RightStick = 10,
    DPadUp = 11,
    DPadRight = 12,
    DPadDown = 13,
    DPadLeft = 14,
}
