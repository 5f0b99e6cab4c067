namespace MelreTra;

/// <summary>An axis-aligned rectangle from its corner and size.</summary>
public readonly record struct Rect(Fix64 x, Fix64 y, Fix64 width, Fix64 height);
