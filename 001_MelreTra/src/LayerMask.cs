namespace MelreTra;

/// <summary>
/// 表示一个渲染排序层级定义。
/// </summary>
public readonly record struct LayerDefinition(
    ulong Value,
    string Name,
    bool IsBuiltIn = false,
    bool IsUi = false,
    string BuiltInId = "")
{
    /// <summary>
    /// 获取该层级在排序顺序中的索引。
    /// </summary>
    public int Index => SortingLayer.IndexOf(Value);
}

/// <summary>
/// 表示按位组合的渲染排序层级掩码。
/// </summary>
public readonly struct LayerMask : IEquatable<LayerMask>
{
    /// <summary>
    /// 获取渲染层级掩码值。
    /// </summary>
    public ulong value { get; }

    /// <summary>
    /// 使用指定掩码值创建渲染层级掩码。
    /// </summary>
    /// <param name="value">渲染层级掩码值。</param>
    public LayerMask(ulong value)
    {
        this.value = value;
    }

    /// <summary>
    /// 获取当前运行时层级顺序。
    /// </summary>
    public static IReadOnlyList<LayerDefinition> layers => LayerRegistry.layers;

    /// <summary>
    /// 获取当前渲染层级版本。
    /// </summary>
    public static int version => LayerRegistry.version;

    /// <summary>
    /// 根据层级名称获取渲染层级值。
    /// </summary>
    /// <param name="layerName">层级名称。</param>
    /// <returns>名称对应的渲染层级值；不存在时返回 0。</returns>
    public static ulong NameToLayer(string layerName)
    {
        // Blank names map to 0. Otherwise the trimmed name is matched ignoring case; the first
        // match in layer order wins, and no match yields a default definition whose Value is 0.
        return string.IsNullOrWhiteSpace(layerName)
            ? 0
            : layers.FirstOrDefault(l => l.Name.Equals(layerName.Trim(), StringComparison.OrdinalIgnoreCase)).Value;
    }

    /// <summary>
    /// 根据渲染层级值获取层级名称。
    /// </summary>
    /// <param name="layer">渲染层级值。</param>
    /// <returns>层级名称；无效层级返回 <see cref="string.Empty"/>。</returns>
    public static string LayerToName(ulong layer)
    {
        // Only valid layers reach LayerRegistry.NameOf; anything else returns an empty string.
        return SortingLayer.IsValid(layer) ? LayerRegistry.NameOf(layer) : string.Empty;
    }

    /// <summary>
    /// 根据层级名称创建渲染层级掩码。
    /// </summary>
    /// <param name="layerNames">层级名称数组。</param>
    /// <returns>包含所有有效名称的层级掩码。</returns>
    public static LayerMask GetMask(params string[] layerNames)
    {
        // Unknown or blank names add nothing, since they map to 0 and MaskForLayer(0) is 0;
        // repeats set the same bit again. An empty array gives mask 0, a null array throws.
        return new LayerMask(layerNames.Aggregate(0UL, (mask, name) => mask | MaskForLayer(NameToLayer(name))));
    }

    /// <summary>
    /// 将渲染层级值转换为只包含该层级的渲染层级掩码。
    /// </summary>
    /// <param name="layer">渲染层级值。</param>
    /// <returns>层级掩码；<paramref name="layer"/> 为 0 时返回 0。</returns>
    public static ulong MaskForLayer(ulong layer)
    {
        // 0 means no layer, so it is turned into an empty mask without reaching
        // SortingLayer.ToMask.
        return layer == 0 ? 0 : SortingLayer.ToMask(layer);
    }

    /// <summary>
    /// 判断当前渲染层级掩码是否包含指定渲染层级。
    /// </summary>
    /// <param name="layer">渲染层级值。</param>
    /// <returns>包含该层级返回 <see langword="true"/>；否则返回 <see langword="false"/>。</returns>
    public bool Contains(ulong layer)
    {
        // Contains, unlike MaskForLayer, passes every layer, including 0, through
        // SortingLayer.Validate before testing bits.
        SortingLayer.Validate(layer, false);
        // On ulong, > 0 means any shared bit, so one overlapping bit is enough.
        return (value & SortingLayer.ToMask(layer)) > 0;
    }

    /// <summary>
    /// 判断当前渲染层级掩码是否与另一个渲染层级掩码相等。
    /// </summary>
    /// <param name="other">要比较的另一个渲染层级掩码。</param>
    /// <returns>如果两个掩码包含相同位则返回 <see langword="true"/>；否则返回 <see langword="false"/>。</returns>
    public bool Equals(LayerMask other)
    {
        // Compares raw bits only; the registry and its version play no part.
        return value == other.value;
    }

    /// <summary>
    /// 判断当前渲染层级掩码是否与指定对象相等。
    /// </summary>
    /// <param name="obj">要比较的对象。</param>
    /// <returns>如果对象是相等的 <see cref="LayerMask"/> 值则返回 <see langword="true"/>；否则返回 <see langword="false"/>。</returns>
    public override bool Equals(object? obj)
    {
        return obj is LayerMask other && Equals(other);
    }

    /// <summary>
    /// 获取当前渲染层级掩码的哈希码。
    /// </summary>
    /// <returns>当前掩码的哈希码。</returns>
    public override int GetHashCode()
    {
        return value.GetHashCode();
    }

    /// <summary>
    /// 将渲染层级掩码转换为裸 <see cref="ulong"/> 掩码。
    /// </summary>
    /// <param name="mask">渲染层级掩码。</param>
    public static implicit operator ulong(LayerMask mask) => mask.value;

    /// <summary>
    /// 将裸 <see cref="ulong"/> 掩码转换为渲染层级掩码。
    /// </summary>
    /// <param name="value">渲染层级掩码值。</param>
    public static implicit operator LayerMask(ulong value) => new(value);

    /// <summary>
    /// 使用位或运算合并两个渲染层级掩码。
    /// </summary>
    /// <param name="left">左侧渲染层级掩码。</param>
    /// <param name="right">右侧渲染层级掩码。</param>
    /// <returns>合并后的渲染层级掩码。</returns>
    public static LayerMask operator |(LayerMask left, LayerMask right) => new(left.value | right.value);

    /// <summary>
    /// 使用位与运算相交两个渲染层级掩码。
    /// </summary>
    /// <param name="left">左侧渲染层级掩码。</param>
    /// <param name="right">右侧渲染层级掩码。</param>
    /// <returns>相交后的渲染层级掩码。</returns>
    public static LayerMask operator &(LayerMask left, LayerMask right) => new(left.value & right.value);

    /// <summary>
    /// 对渲染层级掩码执行按位取反运算。
    /// </summary>
    /// <param name="value">待取反的渲染层级掩码。</param>
    /// <returns>取反后的渲染层级掩码。</returns>
    public static LayerMask operator ~(LayerMask value) => new(~value.value);
}
