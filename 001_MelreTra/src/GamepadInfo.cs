namespace MelreTra;

/// <summary>Snapshot describing a connected (or empty) gamepad slot.</summary>
public readonly record struct GamepadInfo(int index, string name, bool connected);
