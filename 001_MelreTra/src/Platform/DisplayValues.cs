namespace MelreTra.Platform;

/// <summary>A display mode; a zero size means no display.</summary>
public readonly record struct Resolution(int width, int height, int refreshRate);

/// <summary>Four fixed-point components, such as the left, top, right and bottom safe-area insets.</summary>
public readonly record struct Vector4(Fix64 x, Fix64 y, Fix64 z, Fix64 w);
