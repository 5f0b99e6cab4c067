using System.Globalization;

namespace MelreTra;

/// <summary>
/// Signed Q32.32 fixed-point number. Every operation works on the raw 64-bit value, so results are
/// the same on every platform.
/// </summary>
public readonly struct Fix64 : IEquatable<Fix64>, IComparable<Fix64>
{
    private const int FractionBits = 32;
    private const long OneRaw = 1L << FractionBits;

    public static readonly Fix64 Zero = default;
    public static readonly Fix64 One = FromRaw(OneRaw);
    /// <summary>The smallest positive value, one raw unit.</summary>
    public static readonly Fix64 Epsilon = FromRaw(1);
    public static readonly Fix64 MaxValue = FromRaw(long.MaxValue);
    public static readonly Fix64 MinValue = FromRaw(long.MinValue);
    public static readonly Fix64 Pi = FromRaw(13493037705L);
    public static readonly Fix64 Deg2Rad = Pi / 180;
    private static readonly Fix64 HalfPi = FromRaw(Pi.RawValue >> 1);
    private static readonly Fix64 TwoPi = FromRaw(Pi.RawValue << 1);

    public long RawValue { get; }

    private Fix64(long rawValue) => RawValue = rawValue;

    public static Fix64 FromRaw(long rawValue) => new(rawValue);

    /// <summary>Whole seconds and the fraction of a second the time span holds.</summary>
    public static Fix64 FromTimeSpan(TimeSpan value)
    {
        long seconds = Math.DivRem(value.Ticks, TimeSpan.TicksPerSecond, out long remainder);
        return FromRaw((seconds << FractionBits) + (remainder << FractionBits) / TimeSpan.TicksPerSecond);
    }

    public static implicit operator Fix64(int value) => FromRaw((long)value << FractionBits);

    public static Fix64 operator +(Fix64 left, Fix64 right) => FromRaw(left.RawValue + right.RawValue);
    public static Fix64 operator -(Fix64 left, Fix64 right) => FromRaw(left.RawValue - right.RawValue);
    public static Fix64 operator -(Fix64 value) => FromRaw(-value.RawValue);

    /// <summary>
    /// The 128-bit product shifted right by 32 raw bits; a high part that does not fit in an int
    /// throws OverflowException instead of wrapping.
    /// </summary>
    public static Fix64 operator *(Fix64 left, Fix64 right)
    {
        long high = Math.BigMul(left.RawValue, right.RawValue, out long low);
        _ = checked((int)high);
        return FromRaw(high << FractionBits | low >>> FractionBits);
    }

    /// <summary>Truncates toward zero; a zero divisor throws DivideByZeroException.</summary>
    public static Fix64 operator /(Fix64 left, Fix64 right)
    {
        if (right.RawValue == 0) throw new DivideByZeroException();
        bool negative = (left.RawValue < 0) ^ (right.RawValue < 0);
        ulong dividend = Magnitude(left.RawValue), divisor = Magnitude(right.RawValue);
        ulong quotient = dividend / divisor, remainder = dividend % divisor;
        if (quotient > uint.MaxValue >> 1) throw new OverflowException();
        ulong result = quotient << FractionBits;
        // Long division of the remainder, one fraction bit at a time.
        for (int bit = FractionBits - 1; bit >= 0 && remainder != 0; bit--)
        {
            bool carry = remainder >= 1UL << 63;
            remainder <<= 1;
            if (carry || remainder >= divisor)
            {
                remainder -= divisor;
                result |= 1UL << bit;
            }
        }
        return FromRaw(negative ? -(long)result : (long)result);
    }

    public static Fix64 operator %(Fix64 left, Fix64 right) => FromRaw(left.RawValue % right.RawValue);

    public static bool operator ==(Fix64 left, Fix64 right) => left.RawValue == right.RawValue;
    public static bool operator !=(Fix64 left, Fix64 right) => left.RawValue != right.RawValue;
    public static bool operator <(Fix64 left, Fix64 right) => left.RawValue < right.RawValue;
    public static bool operator >(Fix64 left, Fix64 right) => left.RawValue > right.RawValue;
    public static bool operator <=(Fix64 left, Fix64 right) => left.RawValue <= right.RawValue;
    public static bool operator >=(Fix64 left, Fix64 right) => left.RawValue >= right.RawValue;

    public static Fix64 Abs(Fix64 value) => value.RawValue < 0 ? -value : value;
    public static Fix64 Max(Fix64 left, Fix64 right) => left >= right ? left : right;
    public static Fix64 Min(Fix64 left, Fix64 right) => left <= right ? left : right;

    /// <summary>Square root rounded down to a raw unit; negative values throw.</summary>
    public static Fix64 Sqrt(Fix64 value)
    {
        if (value.RawValue < 0) throw new ArgumentOutOfRangeException(nameof(value), "Square root of a negative value.");
        // Integer square root of RawValue * 2^32, settled bit by bit against 128-bit products.
        ulong root = 0;
        for (int bit = 47; bit >= 0; bit--)
        {
            ulong candidate = root | 1UL << bit;
            ulong high = Math.BigMul(candidate, candidate, out ulong low);
            ulong targetHigh = (ulong)value.RawValue >> FractionBits, targetLow = (ulong)value.RawValue << FractionBits;
            if (high < targetHigh || high == targetHigh && low <= targetLow) root = candidate;
        }
        return FromRaw((long)root);
    }

    /// <summary>Sine of an angle in radians, from a Taylor series after reduction to [-pi/2, pi/2].</summary>
    public static Fix64 Sin(Fix64 radians)
    {
        Fix64 x = radians % TwoPi;
        if (x > Pi) x -= TwoPi;
        else if (x < -Pi) x += TwoPi;
        if (x > HalfPi) x = Pi - x;
        else if (x < -HalfPi) x = -Pi - x;
        Fix64 square = x * x, term = x, sum = x;
        for (int n = 1; n <= 9; n++)
        {
            term = -term * square / ((2 * n) * (2 * n + 1));
            sum += term;
        }
        // Rounding in the series can pass 1 by a few raw units near a quarter turn.
        return sum > One ? One : sum < -One ? -One : sum;
    }

    public static Fix64 Cos(Fix64 radians) => Sin(radians + HalfPi);

    /// <summary>Arc tangent in radians, in (-pi/2, pi/2).</summary>
    public static Fix64 Atan(Fix64 value)
    {
        if (value < 0) return -Atan(-value);
        if (value > One) return HalfPi - Atan(One / value);
        // Two half-angle steps bring the argument under 0.25 before the series.
        Fix64 x = value;
        for (int i = 0; i < 2; i++) x /= One + Sqrt(One + x * x);
        Fix64 square = x * x, power = x, sum = x;
        for (int n = 1; n <= 10; n++)
        {
            power = -power * square;
            sum += power / (2 * n + 1);
        }
        return FromRaw(sum.RawValue << 2);
    }

    public static Fix64 Parse(string text) => Parse(text, CultureInfo.InvariantCulture);
    public static Fix64 Parse(ReadOnlySpan<char> text) => Parse(text.ToString());

    public static Fix64 Parse(string text, IFormatProvider? provider)
    {
        ArgumentNullException.ThrowIfNull(text);
        return TryParse(text, provider, out var value) ? value : throw new FormatException($"'{text}' is not a valid Fix64 value.");
    }

    public static bool TryParse(string? text, out Fix64 value) => TryParse(text, CultureInfo.InvariantCulture, out value);

    /// <summary>Reads decimal text, rounded to the nearest raw unit; out-of-range values fail.</summary>
    public static bool TryParse(string? text, IFormatProvider? provider, out Fix64 value)
    {
        value = default;
        if (!decimal.TryParse(text, NumberStyles.Float, provider ?? CultureInfo.InvariantCulture, out decimal number)) return false;
        if (number >= 2147483648m || number < -2147483648m) return false;
        decimal raw = Math.Round(number * OneRaw, MidpointRounding.AwayFromZero);
        if (raw > long.MaxValue) return false;
        value = FromRaw((long)raw);
        return true;
    }

    /// <summary>The exact decimal value, with invariant digits, so Parse reads it back unchanged.</summary>
    public override string ToString()
    {
        ulong magnitude = Magnitude(RawValue);
        var text = new System.Text.StringBuilder();
        if (RawValue < 0) text.Append('-');
        text.Append((magnitude >> FractionBits).ToString(CultureInfo.InvariantCulture));
        ulong fraction = magnitude & uint.MaxValue;
        if (fraction != 0) text.Append('.');
        while (fraction != 0)
        {
            fraction *= 10;
            text.Append((char)('0' + (int)(fraction >> FractionBits)));
            fraction &= uint.MaxValue;
        }
        return text.ToString();
    }

    public bool Equals(Fix64 other) => RawValue == other.RawValue;
    public override bool Equals(object? obj) => obj is Fix64 other && Equals(other);
    public override int GetHashCode() => RawValue.GetHashCode();
    public int CompareTo(Fix64 other) => RawValue.CompareTo(other.RawValue);

    private static ulong Magnitude(long raw) => raw < 0 ? (ulong)-(raw + 1) + 1 : (ulong)raw;
}

/// <summary>Fixed-point math helpers over <see cref="Fix64"/>.</summary>
public static class Mathf
{
    public static readonly Fix64 Rad2Deg = 180 / Fix64.Pi;

    public static Fix64 Min(Fix64 left, Fix64 right) => Fix64.Min(left, right);
    public static Fix64 Max(Fix64 left, Fix64 right) => Fix64.Max(left, right);
    public static Fix64 Clamp01(Fix64 value) => value < 0 ? Fix64.Zero : value > 1 ? Fix64.One : value;

    /// <summary>Angle in radians of the point (x, y), in (-pi, pi]; (0, 0) gives 0.</summary>
    public static Fix64 Atan2(Fix64 y, Fix64 x)
    {
        if (x > 0) return Fix64.Atan(y / x);
        if (x < 0) return y >= 0 ? Fix64.Atan(y / x) + Fix64.Pi : Fix64.Atan(y / x) - Fix64.Pi;
        return y > 0 ? Fix64.Pi / 2 : y < 0 ? -Fix64.Pi / 2 : Fix64.Zero;
    }
}
