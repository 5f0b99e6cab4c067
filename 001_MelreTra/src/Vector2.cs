/*
 * Provides an immutable two-component vector over Fix64 with arithmetic, rotation, clamping,
 * interpolation and angle helpers. When running in a browser, component-wise multiplication and
 * squared length skip Fix64 multiplication. They multiply raw values with Math.BigMul and keep the
 * 128-bit product shifted right by 32 bits, throwing OverflowException when the high half exceeds
 * an int. Equality compares components exactly, with no tolerance.
 */
using System;
using System.Runtime.CompilerServices;
namespace MelreTra {
public readonly struct Vector2 : IEquatable<Vector2> {
    public static readonly Vector2 zero = new(0, 0), one = new(1, 1);
    public static readonly Vector2 up = new(0, 1), down = new(0, -1), right = new(1, 0), left = new(-1, 0);
    public static Vector2 Rotate(Vector2 value, Fix64 degrees) {
        // Folds the angle into the range (-180, 180]: 450 becomes 90, -270 becomes 90 and 270
        // becomes -90.
        degrees %= 360;
        if (degrees > 180) degrees -= 360; else if (degrees <= -180) degrees += 360;
        if (degrees == 0) return value;
        // Exact quarter and half turns swap or negate components instead of using Sin and Cos;
        // rotating (1, 0) by 90 gives (0, 1).
        if (degrees == 90) return new Vector2(-value.y, value.x);
        if (degrees == -90) return new Vector2(value.y, -value.x);
        if (degrees == 180) return -value;
        Fix64 radians = degrees * Fix64.Deg2Rad, cos = Fix64.Cos(radians), sin = Fix64.Sin(radians);
        return new Vector2(value.x * cos - value.y * sin, value.x * sin + value.y * cos);
    }

    public static Vector2 ClampMagnitude(Vector2 value, Fix64 maximum) {
        // A negative maximum is treated as 0, which scales any vector longer than Epsilon to zero.
        maximum = Fix64.Max(0, maximum);
        Fix64 magnitude = value.magnitude;
        // Vectors no longer than Epsilon are returned unchanged, which also keeps the division
        // below away from a near-zero magnitude.
        if (magnitude <= maximum || magnitude <= Fix64.Epsilon) return value;
        // For (3, 4) with maximum 2.5 the magnitude is 5, so both components are scaled by 0.5,
        // giving (1.5, 2).
        return value * (maximum / magnitude);
    }
    public Fix64 x { get; }
    public Fix64 y { get; }
    public Fix64 magnitude => Fix64.Sqrt(sqrMagnitude);
    public Fix64 sqrMagnitude {
        [MethodImpl(MethodImplOptions.AggressiveInlining)] get {
            if (!OperatingSystem.IsBrowser()) return Dot(this, this);
            // Keeps the 128-bit square shifted right by 32 bits; the checked cast throws when the
            // high half does not fit an int, and the checked sum throws when the two squares
            // overflow.
            long xHigh = Math.BigMul(x.RawValue, x.RawValue, out long xLow); _ = checked((int)xHigh); long xSquared = xHigh << 32 | xLow >>> 32;
            long yHigh = Math.BigMul(y.RawValue, y.RawValue, out long yLow); _ = checked((int)yHigh); long ySquared = yHigh << 32 | yLow >>> 32;
            return Fix64.FromRaw(checked(xSquared + ySquared));
        }
    }
    /// <summary>
    /// Below Epsilon it returns zero rather than divide by a near-zero length.
    /// </summary>
    public Vector2 normalized { get { Fix64 magnitude = this.magnitude; return magnitude <= Fix64.Epsilon ? zero : this / magnitude; } }
    public Vector2(Fix64 x, Fix64 y) { this.x = x; this.y = y; }
    [MethodImpl(MethodImplOptions.AggressiveInlining)] public static Vector2 operator +(Vector2 left, Vector2 right) => new(left.x + right.x, left.y + right.y);
    [MethodImpl(MethodImplOptions.AggressiveInlining)] public static Vector2 operator -(Vector2 left, Vector2 right) => new(left.x - right.x, left.y - right.y);
    [MethodImpl(MethodImplOptions.AggressiveInlining)] public static Vector2 operator -(Vector2 value) => new(-value.x, -value.y);
    [MethodImpl(MethodImplOptions.AggressiveInlining)] public static Vector2 operator *(Vector2 value, Fix64 scale) {
        if (!OperatingSystem.IsBrowser()) return new(value.x * scale, value.y * scale);
        // Same 128-bit multiply-and-shift as sqrMagnitude, done per component with the shared
        // scale.
        long xHigh = Math.BigMul(value.x.RawValue, scale.RawValue, out long xLow); _ = checked((int)xHigh); long xProduct = xHigh << 32 | xLow >>> 32;
        long yHigh = Math.BigMul(value.y.RawValue, scale.RawValue, out long yLow); _ = checked((int)yHigh); long yProduct = yHigh << 32 | yLow >>> 32;
        return new(Fix64.FromRaw(xProduct), Fix64.FromRaw(yProduct));
    }
    public static Vector2 operator *(Fix64 scale, Vector2 value) => value * scale;
    [MethodImpl(MethodImplOptions.AggressiveInlining)] public static Vector2 operator /(Vector2 value, Fix64 scale) => new(value.x / scale, value.y / scale);
    public static bool operator ==(Vector2 left, Vector2 right) => left.Equals(right);
    public static bool operator !=(Vector2 left, Vector2 right) => !left.Equals(right);
    [MethodImpl(MethodImplOptions.AggressiveInlining)] public static Fix64 Dot(Vector2 left, Vector2 right) => left.x * right.x + left.y * right.y;
    [MethodImpl(MethodImplOptions.AggressiveInlining)] public static Vector2 Scale(Vector2 left, Vector2 right) {
        if (!OperatingSystem.IsBrowser()) return new(left.x * right.x, left.y * right.y);
        long xHigh = Math.BigMul(left.x.RawValue, right.x.RawValue, out long xLow); _ = checked((int)xHigh); long xProduct = xHigh << 32 | xLow >>> 32;
        long yHigh = Math.BigMul(left.y.RawValue, right.y.RawValue, out long yLow); _ = checked((int)yHigh); long yProduct = yHigh << 32 | yLow >>> 32;
        return new(Fix64.FromRaw(xProduct), Fix64.FromRaw(yProduct));
    }
    /// <summary>
    /// Time is clamped to [0, 1], so a time of 2 returns the target; LerpUnclamped extrapolates
    /// instead.
    /// </summary>
    public static Vector2 Lerp(Vector2 from, Vector2 to, Fix64 time) => from + (to - from) * Mathf.Clamp01(time);
    public static Vector2 LerpUnclamped(Vector2 from, Vector2 to, Fix64 time) => from + (to - from) * time;
    public static Fix64 Distance(Vector2 left, Vector2 right) => (left - right).magnitude;
    /// <summary>
    /// Uses the cross term and the dot product as atan2 arguments, giving a signed angle in
    /// degrees; from (1, 0) to (0, 1) gives a cross of 1 and a dot of 0, so a quarter turn of 90.
    /// </summary>
    public static Fix64 Angle(Vector2 from, Vector2 to) => Mathf.Atan2(from.x * to.y - from.y * to.x, Dot(from, to)) * Mathf.Rad2Deg;
    public static Vector2 Min(Vector2 left, Vector2 right) => new(Mathf.Min(left.x, right.x), Mathf.Min(left.y, right.y));
    public static Vector2 Max(Vector2 left, Vector2 right) => new(Mathf.Max(left.x, right.x), Mathf.Max(left.y, right.y));
    /// <summary>
    /// Exact comparison, so vectors differing by one raw step are unequal.
    /// </summary>
    public bool Equals(Vector2 other) => x == other.x && y == other.y;
    public override bool Equals(object? obj) => obj is Vector2 other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(x, y);
    public override string ToString() => $"({x}, {y})";
}
}
