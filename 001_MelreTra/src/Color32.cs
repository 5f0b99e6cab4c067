namespace MelreTra;

/// <summary>
/// Represents an RGBA color using 8-bit components.
/// </summary>
public readonly record struct Color32(byte R, byte G, byte B, byte A = 255);
