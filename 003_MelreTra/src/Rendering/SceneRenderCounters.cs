using MelreTra;

namespace MelreTra.Rendering;

/// <summary>Names for scalar counters recorded by a scene-view renderer backend.</summary>
public sealed class SceneRenderCounterLayout
{
    private readonly string[] _names;

    /// <summary>Creates a layout with up to sixteen counter names.</summary>
    /// <param name="names">The scalar counter names.</param>
    public SceneRenderCounterLayout(IReadOnlyList<string> names, IReadOnlyList<string>? floatingPointNames = null)
    {
        ArgumentNullException.ThrowIfNull(names);
        // Sixteen matches the fixed slots in SceneRenderCounters. Names must be non-blank and
        // distinct under ordinal comparison; an empty list is allowed.
        if (names.Count > 16 || names.Any(string.IsNullOrWhiteSpace) ||
            names.ToHashSet(StringComparer.Ordinal).Count != names.Count)
            throw new ArgumentException("A counter layout supports up to sixteen distinct names.", nameof(names));
        // The names are copied so later edits to the caller's list cannot shift slot indices.
        _names = [.. names];
        Names = Array.AsReadOnly(_names);
        FloatingPointNames = Array.AsReadOnly([.. floatingPointNames ?? []]);
        // A null list makes every counter integral. A repeated name just sets the same bit again.
        foreach (string name in floatingPointNames ?? [])
        {
            int index = Array.IndexOf(_names, name);
            if (index < 0) throw new ArgumentException("Floating point counter is not in the layout.", nameof(floatingPointNames));
            // Bit i marks slot i as holding double bits, so a floating name at index 2 adds 4 to
            // the mask.
            FloatingPointMask |= 1 << index;
        }
    }

    internal int FloatingPointMask { get; }

    internal bool IsFloatingPoint(int index) => (FloatingPointMask & (1 << index)) != 0;

    /// <summary>Names for <see cref="SceneRenderCounters.Value0"/> through <see cref="SceneRenderCounters.Value15"/>.</summary>
    public IReadOnlyList<string> Names { get; }

    /// <summary>Counter names interpreted as <see cref="double"/> values.</summary>
    public IReadOnlyList<string> FloatingPointNames { get; }

    /// <summary>
    /// Name lookups through this span use ordinal string equality.
    /// </summary>
    internal ReadOnlySpan<string> NameSpan => _names;
}

/// <summary>Fixed scalar counters recorded by a scene-view renderer backend.</summary>
/// <remarks>Integral counters use <see cref="Value0"/> through <see cref="Value15"/>;
/// floating-point counters store <see cref="double"/> bits in the same fixed slots.</remarks>
public struct SceneRenderCounters
{
    /// <summary>
    /// Sixteen fixed fields keep the struct a plain value with no array, so copies never share
    /// counter storage.
    /// </summary>
    private long _value0;
    private long _value1;
    private long _value2;
    private long _value3;
    private long _value4;
    private long _value5;
    private long _value6;
    private long _value7;
    private long _value8;
    private long _value9;
    private long _value10;
    private long _value11;
    private long _value12;
    private long _value13;
    private long _value14;
    private long _value15;

    /// <summary>Names describing the meaning of the fixed value slots.</summary>
    public SceneRenderCounterLayout? Layout { get; init; }

    /// <summary>First counter value.</summary>
    public long Value0 { readonly get => _value0; init => _value0 = value; }

    /// <summary>Second counter value.</summary>
    public long Value1 { readonly get => _value1; init => _value1 = value; }

    /// <summary>Third counter value.</summary>
    public long Value2 { readonly get => _value2; init => _value2 = value; }

    /// <summary>Fourth counter value.</summary>
    public long Value3 { readonly get => _value3; init => _value3 = value; }

    /// <summary>Fifth counter value.</summary>
    public long Value4 { readonly get => _value4; init => _value4 = value; }

    /// <summary>Sixth counter value.</summary>
    public long Value5 { readonly get => _value5; init => _value5 = value; }

    /// <summary>Seventh counter value.</summary>
    public long Value6 { readonly get => _value6; init => _value6 = value; }

    /// <summary>Eighth counter value.</summary>
    public long Value7 { readonly get => _value7; init => _value7 = value; }

    /// <summary>Ninth counter value.</summary>
    public long Value8 { readonly get => _value8; init => _value8 = value; }

    /// <summary>Tenth counter value.</summary>
    public long Value9 { readonly get => _value9; init => _value9 = value; }

    /// <summary>Eleventh counter value.</summary>
    public long Value10 { readonly get => _value10; init => _value10 = value; }

    /// <summary>Twelfth counter value.</summary>
    public long Value11 { readonly get => _value11; init => _value11 = value; }

    /// <summary>Thirteenth counter value.</summary>
    public long Value12 { readonly get => _value12; init => _value12 = value; }

    /// <summary>Fourteenth counter value.</summary>
    public long Value13 { readonly get => _value13; init => _value13 = value; }

    /// <summary>Fifteenth counter value.</summary>
    public long Value14 { readonly get => _value14; init => _value14 = value; }

    /// <summary>Sixteenth counter value.</summary>
    public long Value15 { readonly get => _value15; init => _value15 = value; }

    /// <summary>Creates fixed counters and optionally checks them against a named layout.</summary>
    public SceneRenderCounters(SceneRenderCounterLayout layout, ReadOnlySpan<long> values)
    {
        ArgumentNullException.ThrowIfNull(layout);
        // Every layout slot needs exactly one value, and double counters are passed as their Int64
        // bits.
        if (layout.Names.Count != values.Length)
            throw new ArgumentException("Counter count does not match its layout.", nameof(values));
        // Slots must start at zero because AddValue accumulates onto them.
        this = default;
        Layout = layout;
        for (int index = 0; index < values.Length; index++) AddValue(index, values[index]);
    }

    /// <summary>Gets a scalar counter by name, or zero when the name is unsupported.</summary>
    public readonly long GetValue(string name)
    {
        // A default instance has no layout and reports zero for every name.
        if (Layout is null) return 0;
        int index = Layout.NameSpan.IndexOf(name);
        // Double counters come back as raw bits here; GetDoubleValue decodes them.
        return index >= 0 ? GetValue(index) : default;
    }

    /// <summary>Gets a scalar counter by name, interpreting double-valued counters.</summary>
    public readonly double GetDoubleValue(string name)
    {
        if (Layout is null)
            return 0;
        int index = Layout.NameSpan.IndexOf(name);
        if (index < 0)
            return 0;
        long value = GetValue(index);
        // Integral counters are widened to double, so values above 2^53 may round.
        return Layout.IsFloatingPoint(index) ? BitConverter.Int64BitsToDouble(value) : value;
    }

    private readonly long GetValue(int index) => index switch
    {
        0 => _value0, 1 => _value1, 2 => _value2, 3 => _value3,
        4 => _value4, 5 => _value5, 6 => _value6, 7 => _value7,
        8 => _value8, 9 => _value9, 10 => _value10, 11 => _value11,
        12 => _value12, 13 => _value13, 14 => _value14, 15 => _value15,
        _ => default,
    };

    private void AddValue(int index, long value)
    {
        // Double slots are decoded, summed and re-encoded, and the switch then stores that sum
        // instead of adding raw bits. For example, 1.5 plus 2.25 stores the bits of 3.75.
        if (Layout!.IsFloatingPoint(index))
            value = BitConverter.DoubleToInt64Bits(BitConverter.Int64BitsToDouble(GetValue(index)) + BitConverter.Int64BitsToDouble(value));
        switch (index)
        {
            // Integral slots keep a running long sum, and indices outside 0–15 change nothing.
            case 0: _value0 = Layout.IsFloatingPoint(index) ? value : _value0 + value; break;
            case 1: _value1 = Layout.IsFloatingPoint(index) ? value : _value1 + value; break;
            case 2: _value2 = Layout.IsFloatingPoint(index) ? value : _value2 + value; break;
            case 3: _value3 = Layout.IsFloatingPoint(index) ? value : _value3 + value; break;
            case 4: _value4 = Layout.IsFloatingPoint(index) ? value : _value4 + value; break;
            case 5: _value5 = Layout.IsFloatingPoint(index) ? value : _value5 + value; break;
            case 6: _value6 = Layout.IsFloatingPoint(index) ? value : _value6 + value; break;
            case 7: _value7 = Layout.IsFloatingPoint(index) ? value : _value7 + value; break;
            case 8: _value8 = Layout.IsFloatingPoint(index) ? value : _value8 + value; break;
            case 9: _value9 = Layout.IsFloatingPoint(index) ? value : _value9 + value; break;
            case 10: _value10 = Layout.IsFloatingPoint(index) ? value : _value10 + value; break;
            case 11: _value11 = Layout.IsFloatingPoint(index) ? value : _value11 + value; break;
            case 12: _value12 = Layout.IsFloatingPoint(index) ? value : _value12 + value; break;
            case 13: _value13 = Layout.IsFloatingPoint(index) ? value : _value13 + value; break;
            case 14: _value14 = Layout.IsFloatingPoint(index) ? value : _value14 + value; break;
            case 15: _value15 = Layout.IsFloatingPoint(index) ? value : _value15 + value; break;
        }
    }

    /// <summary>Merges view counters into one frame snapshot.</summary>
    public static SceneRenderCounters Add(SceneRenderCounters left, SceneRenderCounters right)
    {
        // A side without a layout is ignored; when left has none, right is returned as it is.
        if (left.Layout is null) return right;
        if (right.Layout is null) return left;
        // The parameters are copies, so accumulating into left leaves the caller's values
        // untouched.
        if (ReferenceEquals(left.Layout, right.Layout))
        {
            for (int index = 0; index < left.Layout.Names.Count; index++)
                left.AddValue(index, right.GetValue(index));
            return left;
        }
        for (int index = 0; index < left.Layout.Names.Count; index++)
        {
            // Different layouts are matched by ordinal name. The result keeps left's layout, so
            // counters that only right defines are dropped.
            int source = right.Layout.NameSpan.IndexOf(left.Layout.Names[index]);
            // A name that is double on one side and integral on the other is skipped rather than
            // mixing bit patterns with integers.
            if (source >= 0 && left.Layout.IsFloatingPoint(index) == right.Layout.IsFloatingPoint(source))
                left.AddValue(index, right.GetValue(source));
        }
        return left;
    }
}
