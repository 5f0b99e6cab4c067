namespace MelreTra.Tests;

public class MathTests
{
    private static Fix64 F(string text) => Fix64.Parse(text);

    [Fact]
    public void Fix64_arithmetic_is_exact_on_the_raw_value()
    {
        Assert.Equal(F("3.75"), F("1.5") * F("2.5"));
        Assert.Equal(F("-0.75"), F("1.5") - F("2.25"));
        Assert.Equal(F("0.6").RawValue - 1, (F("1.5") / F("2.5")).RawValue);
        Assert.Equal(F("-0.25"), -Fix64.One / 4);
        Assert.Equal(F("0.5"), F("5.5") % 1);
        Assert.Equal(F("2"), Fix64.Sqrt(4));
        Assert.Equal(Fix64.Zero, Fix64.Sin(0));
        Assert.Equal(Fix64.One, Fix64.Cos(0));
        Assert.True(Fix64.Abs(Fix64.Sin(Fix64.Pi / 6) - F("0.5")) < F("0.000001"));
        Assert.True(Fix64.Abs(Mathf.Atan2(1, 1) * Mathf.Rad2Deg - 45) < F("0.0001"));
        Assert.Equal(F("0.25"), Fix64.FromTimeSpan(TimeSpan.FromMilliseconds(250)));
        Assert.Throws<DivideByZeroException>(() => Fix64.One / Fix64.Zero);
        Assert.Throws<OverflowException>(() => F("2000000000") * F("2000000000"));
        Assert.Throws<ArgumentOutOfRangeException>(() => Fix64.Sqrt(-1));
    }

    [Fact]
    public void Fix64_text_round_trips_exactly_and_rejects_bad_input()
    {
        var value = Fix64.FromRaw(-123456789012345);
        Assert.Equal(value, Fix64.Parse(value.ToString()));
        Assert.Equal("0.5", F("0.5").ToString());
        Assert.Equal("-2", ((Fix64)(-2)).ToString());
        Assert.Equal(F("0.02"), Fix64.Parse("0.02".AsSpan()));
        Assert.False(Fix64.TryParse("abc", out _));
        Assert.False(Fix64.TryParse("3000000000", out _));
        Assert.Throws<FormatException>(() => Fix64.Parse("1,5"));
    }

    [Fact]
    public void Vector2_products_match_the_browser_path_bit_for_bit()
    {
        var vector = new Vector2(F("3.3"), F("-4.7"));
        var scale = F("1.123456789");
        long Browser(Fix64 a, Fix64 b)
        {
            long high = Math.BigMul(a.RawValue, b.RawValue, out long low);
            return high << 32 | (long)((ulong)low >> 32);
        }
        var scaled = vector * scale;
        Assert.Equal(Browser(vector.x, scale), scaled.x.RawValue);
        Assert.Equal(Browser(vector.y, scale), scaled.y.RawValue);
        Assert.Equal(Browser(vector.x, vector.x) + Browser(vector.y, vector.y), vector.sqrMagnitude.RawValue);
    }

    [Fact]
    public void Vector2_rotation_clamping_and_angles()
    {
        Assert.Equal(Vector2.up, Vector2.Rotate(Vector2.right, 450));
        Assert.True(Vector2.Distance(new Vector2(F("1.2"), F("1.6")), Vector2.ClampMagnitude(new Vector2(3, 4), 2)) < F("0.000001"));
        Assert.Equal(5, new Vector2(3, 4).magnitude);
        Assert.Equal(Vector2.zero, Vector2.zero.normalized);
        Assert.True(Fix64.Abs(Vector2.Angle(Vector2.right, Vector2.up) - 90) < F("0.0001"));
        Assert.Equal(new Vector2(1, 1), Vector2.Lerp(Vector2.zero, new Vector2(1, 1), 3));
    }

    [Fact]
    public void AffineTransform2D_composes_and_inverts()
    {
        var transform = AffineTransform2D.TRS(new Vector2(3, -2), 90, new Vector2(2, 2));
        var point = new Vector2(1, 1);
        var moved = transform.TransformPoint(point);
        Assert.Equal(new Vector2(1, 0), moved);
        Assert.True(transform.TryInverse(out var inverse));
        Assert.Equal(point, inverse.TransformPoint(moved));
        Assert.Equal(AffineTransform2D.identity, (transform * inverse) with { Tx = 0, Ty = 0 });
        var scale = new AffineTransform2D(4, 0, 0, 2, 0, 0);
        Assert.True(scale.TryInverse(out var scaleInverse));
        Assert.Equal(new AffineTransform2D(F("0.25"), 0, 0, F("0.5"), 0, 0), scaleInverse);
        var singular = new AffineTransform2D(1, 2, 2, 4, 0, 0);
        Assert.False(singular.TryInverse(out _));
        Assert.NotEqual(default, singular.InverseOrProjection());
    }

    [Fact]
    public void Color_and_Hash128_values()
    {
        Assert.Equal(Color.red, Color.white * Color.red);
        Assert.NotEqual(Color.red, Color.blue);
        var hash = Hash128.Compute("MelreTra");
        Assert.True(hash.isValid);
        Assert.Equal(hash, Hash128.Parse(hash.ToString()));
        Assert.NotEqual(hash, Hash128.Compute("melretra"));
        Assert.False(Hash128.TryParse(" " + hash.ToString().Substring(1), out _));
        Assert.False(Hash128.TryParse("xyz", out _));
    }
}
