/*
 * Fixed-point helpers that apply steps in a set order: adding a capped quotient, chaining up to
 * four optional multiplies, counting values down to a floor of zero, and scaling a vector by two
 * factors in turn.
 */
namespace MelreTra;

public static class FixedRateMath
{
    public static Fix64 AddCappedQuotient(Fix64 value, Fix64 numerator, Fix64 denominator, Fix64 upperLimit)
    {
        // Only the quotient is capped, not the sum: value 1 with 6/2 = 3 and limit 2 returns 3.
        return value + Mathf.Min(upperLimit, numerator / denominator);
    }

    public static Fix64 MultiplyFourInOrder(
        Fix64 value,
        Fix64 first,
        bool useSecond,
        Fix64 second,
        bool useThird,
        Fix64 third,
        bool useFourth,
        Fix64 fourth)
    {
        // The first factor is always applied; each later factor is applied only when its flag is
        // set.
        value *= first;
        if (useSecond)
        {
            value *= second;
        }

        if (useThird)
        {
            value *= third;
        }

        if (useFourth)
        {
            value *= fourth;
        }

        return value;
    }
}

public static class FixedTickMath
{
    public static void AdvanceThree(
        ref Fix64 first,
        ref Fix64 second,
        ref Fix64 third,
        Fix64 delta,
        out bool thirdWasPositive)
    {
        first = Mathf.Max(0, first - delta);
        second = Mathf.Max(0, second - delta);
        // Read before the subtraction, so it reports the value at the start of the step: third 0.5
        // with delta 1 gives true, and third becomes 0.
        thirdWasPositive = third > 0;
        third = Mathf.Max(0, third - delta);
    }

    public static void AdvanceTwo(ref Fix64 first, ref Fix64 second, Fix64 delta)
    {
        first = Mathf.Max(0, first - delta);
        second = Mathf.Max(0, second - delta);
    }

    public static Vector2 ScaleInOrder(Vector2 value, Fix64 first, Fix64 second)
    {
        var x = value.x * first;
        var y = value.y * first;
        return new Vector2(x * second, y * second);
    }
}
