namespace MelreTra;

/// <summary>
/// Represents an RGBA color using fixed-point values from 0 through 1.
/// </summary>
/// <example>
/// <code>
/// var feedbackColor = Color.white * Color.red;
/// </code>
/// </example>
public readonly struct Color : IEquatable<Color>
{
    /// <summary>
    /// Gets the red component from 0 through 1.
    /// </summary>
    public Fix64 r { get; }

    /// <summary>
    /// Gets the green component from 0 through 1.
    /// </summary>
    public Fix64 g { get; }

    /// <summary>
    /// Gets the blue component from 0 through 1.
    /// </summary>
    public Fix64 b { get; }

    /// <summary>
    /// Gets the alpha component from 0 through 1.
    /// </summary>
    public Fix64 a { get; }

    /// <summary>
    /// Gets an opaque white color.
    /// </summary>
    public static readonly Color white = new Color(Fix64.One, Fix64.One, Fix64.One, Fix64.One);

    /// <summary>
    /// Gets an opaque black color.
    /// </summary>
    public static readonly Color black = new Color(Fix64.Zero, Fix64.Zero, Fix64.Zero, Fix64.One);

    /// <summary>
    /// Gets an opaque red color.
    /// </summary>
    public static readonly Color red = new Color(Fix64.One, Fix64.Zero, Fix64.Zero, Fix64.One);

    /// <summary>
    /// Gets an opaque green color.
    /// </summary>
    public static readonly Color green = new Color(Fix64.Zero, Fix64.One, Fix64.Zero, Fix64.One);

    /// <summary>
    /// Gets an opaque blue color.
    /// </summary>
    public static readonly Color blue = new Color(Fix64.Zero, Fix64.Zero, Fix64.One, Fix64.One);

    /// <summary>
    /// Initializes an opaque fixed-point color.
    /// </summary>
    /// <param name="r">The red component.</param>
    /// <param name="g">The green component.</param>
    /// <param name="b">The blue component.</param>
    public Color(Fix64 r, Fix64 g, Fix64 b)
        : this(r, g, b, Fix64.One)
    {
    }

    /// <summary>
    /// Initializes a fixed-point color.
    /// </summary>
    /// <param name="r">The red component.</param>
    /// <param name="g">The green component.</param>
    /// <param name="b">The blue component.</param>
    /// <param name="a">The alpha component.</param>
    public Color(Fix64 r, Fix64 g, Fix64 b, Fix64 a)
    {
        // The components are stored as given and are not clamped to 0 through 1.
        this.r = r;
        this.g = g;
        this.b = b;
        this.a = a;
    }

    /// <summary>
    /// Determines whether another color has identical components.
    /// </summary>
    /// <param name="other">The other color.</param>
    /// <returns><c>true</c> when all RGBA components match; otherwise, <c>false</c>.</returns>
    public bool Equals(Color other)
    {
        // Components are compared exactly, with no tolerance for nearly equal values.
        return r == other.r && g == other.g && b == other.b && a == other.a;
    }

    /// <inheritdoc />
    public override bool Equals(object? obj)
    {
        return obj is Color colour && Equals(colour);
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
        // The hash uses the same four components as Equals, so equal colours hash the same.
        return HashCode.Combine(r, g, b, a);
    }

    /// <inheritdoc />
    public override string ToString()
    {
        return $"({r}, {g}, {b}, {a})";
    }

    /// <summary>
    /// Multiplies two colors by component.
    /// </summary>
    /// <param name="left">The left color.</param>
    /// <param name="right">The right color.</param>
    /// <returns>The component-wise product.</returns>
    public static Color operator *(Color left, Color right)
    {
        // Each channel is multiplied on its own, including alpha; for inputs in 0 through 1 the
        // result stays in that range, so white times red gives red.
        return new Color(
            left.r * right.r,
            left.g * right.g,
            left.b * right.b,
            left.a * right.a);
    }
}
