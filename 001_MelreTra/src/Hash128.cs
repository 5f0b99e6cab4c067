namespace MelreTra;

/// <summary>
/// 表示稳定的 128 位哈希值，用作组件类型标识。
/// </summary>
public readonly struct Hash128 : IEquatable<Hash128>
{
    /// <summary>
    /// 获取当前哈希值是否为有效值。
    /// </summary>
    public bool isValid => _low != 0 || _high != 0;

    private readonly ulong _low;
    private readonly ulong _high;

    /// <summary>
    /// 使用四个 32 位分量创建 128 位哈希值。
    /// </summary>
    /// <param name="u32_0">哈希值最低 32 位。</param>
    /// <param name="u32_1">哈希值次低 32 位。</param>
    /// <param name="u32_2">哈希值次高 32 位。</param>
    /// <param name="u32_3">哈希值最高 32 位。</param>
    public Hash128(uint u32_0, uint u32_1, uint u32_2, uint u32_3)
    {
        // u32_0 is the lowest 32 bits: (1, 0, 0, 0) gives _low = 1, _high = 0.
        _low = (ulong)u32_1 << 32 | u32_0;
        _high = (ulong)u32_3 << 32 | u32_2;
    }

    private Hash128(ulong low, ulong high)
    {
        _low = low;
        _high = high;
    }

    /// <summary>
    /// 计算字符串数据的 128 位哈希值。
    /// </summary>
    /// <param name="data">要计算哈希值的字符串。</param>
    /// <returns>字符串数据对应的 128 位哈希值。</returns>
    public static Hash128 Compute(string data)
    {
        ArgumentNullException.ThrowIfNull(data);
        Span<byte> hash = stackalloc byte[16];
        // Up to 128 chars are encoded on the stack; GetMaxByteCount(128) is (128+1)*3 = 387 bytes.
        // Longer strings use a heap array, bounding stack use.
        if (data.Length <= 128)
        {
            Span<byte> bytes = stackalloc byte[System.Text.Encoding.UTF8.GetMaxByteCount(data.Length)];
            int count = System.Text.Encoding.UTF8.GetBytes(data, bytes);
            // Hash only the bytes actually written, not the spare capacity.
            System.Security.Cryptography.MD5.HashData(bytes[..count], hash);
        }
        else
        {
            System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(data), hash);
        }
        // BitConverter uses the machine's byte order; digest bytes 0-7 form _low and 8-15 form
        // _high.
        return new Hash128(BitConverter.ToUInt64(hash), BitConverter.ToUInt64(hash[8..]));
    }

    /// <summary>
    /// 将十六进制字符串解析为 128 位哈希值。
    /// </summary>
    /// <param name="hash">要解析的十六进制哈希字符串。</param>
    /// <returns>解析后的 128 位哈希值。</returns>
    public static Hash128 Parse(string hash)
    {
        if (!TryParse(hash, out Hash128 value))
        {
            throw new FormatException($"'{hash}' is not a Hash128 value.");
        }
        return value;
    }

    /// <summary>
    /// 尝试将十六进制字符串解析为 128 位哈希值。
    /// </summary>
    /// <param name="hash">要解析的十六进制哈希字符串。</param>
    /// <param name="value">解析成功时返回的 128 位哈希值。</param>
    /// <returns>解析成功返回 <see langword="true"/>；否则返回 <see langword="false"/>。</returns>
    public static bool TryParse(string hash, out Hash128 value)
    {
        // On any false return, value stays all zero, which isValid reports as invalid.
        value = default;
        if (hash is null or { Length: not 32 })
        {
            return false;
        }
        // The first 16 digits are the high half, matching ToString, so Parse(h.ToString()) == h.
        if (!ulong.TryParse(hash.AsSpan(0, 16), System.Globalization.NumberStyles.AllowHexSpecifier, null, out ulong high) ||
            !ulong.TryParse(hash.AsSpan(16), System.Globalization.NumberStyles.AllowHexSpecifier, null, out ulong low))
        {
            return false;
        }
        value = new Hash128(low, high);
        return true;
    }

    /// <summary>
    /// 判断当前哈希值是否与另一个哈希值相等。
    /// </summary>
    /// <param name="other">要比较的另一个哈希值。</param>
    /// <returns>如果两个哈希值相等则返回 <see langword="true"/>；否则返回 <see langword="false"/>。</returns>
    public bool Equals(Hash128 other)
    {
        return _low == other._low && _high == other._high;
    }

    /// <summary>
    /// 判断当前哈希值是否与指定对象相等。
    /// </summary>
    /// <param name="obj">要比较的对象。</param>
    /// <returns>如果对象是相等的 <see cref="Hash128"/> 值则返回 <see langword="true"/>；否则返回 <see langword="false"/>。</returns>
    public override bool Equals(object? obj)
    {
        return obj is Hash128 other && Equals(other);
    }

    /// <summary>
    /// 获取当前哈希值的哈希码。
    /// </summary>
    /// <returns>当前哈希值的哈希码。</returns>
    public override int GetHashCode()
    {
        return System.HashCode.Combine(_low, _high);
    }

    /// <summary>
    /// 将当前哈希值转换为字符串表示。
    /// </summary>
    /// <returns>当前哈希值的字符串表示。</returns>
    public override string ToString()
    {
        // x16 zero-pads each half, so output is always 32 lowercase digits.
        return $"{_high:x16}{_low:x16}";
    }

    /// <summary>
    /// 判断两个哈希值是否相等。
    /// </summary>
    /// <param name="left">左侧哈希值。</param>
    /// <param name="right">右侧哈希值。</param>
    /// <returns>如果两个哈希值相等则返回 <see langword="true"/>；否则返回 <see langword="false"/>。</returns>
    public static bool operator ==(Hash128 left, Hash128 right) => left.Equals(right);

    /// <summary>
    /// 判断两个哈希值是否不相等。
    /// </summary>
    /// <param name="left">左侧哈希值。</param>
    /// <param name="right">右侧哈希值。</param>
    /// <returns>如果两个哈希值不相等则返回 <see langword="true"/>；否则返回 <see langword="false"/>。</returns>
    public static bool operator !=(Hash128 left, Hash128 right) => !left.Equals(right);
}
