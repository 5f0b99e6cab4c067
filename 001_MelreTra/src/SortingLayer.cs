namespace MelreTra;

/// <summary>
/// Rules for sorting layer values: layer 1 to 63, each owning one bit of a <see cref="LayerMask"/>.
/// </summary>
public static class SortingLayer
{
    public const ulong Default = 1;
    private const ulong Maximum = 63;

    /// <summary>True for a value in range that the current layer registry defines.</summary>
    public static bool IsValid(ulong layer) => layer is >= 1 and <= Maximum && IndexOf(layer) >= 0;

    /// <summary>Throws for a value out of range, or, when <paramref name="requireDefined"/> is set, one the registry lacks.</summary>
    public static void Validate(ulong layer, bool requireDefined)
    {
        if (layer is < 1 or > Maximum)
            throw new ArgumentOutOfRangeException(nameof(layer), layer, "Sorting layers range from 1 to 63.");
        if (requireDefined && IndexOf(layer) < 0)
            throw new ArgumentOutOfRangeException(nameof(layer), layer, "The sorting layer is not defined.");
    }

    public static ulong ToMask(ulong layer)
    {
        Validate(layer, false);
        return 1UL << (int)layer;
    }

    /// <summary>The layer's position in the registry's order, or -1.</summary>
    public static int IndexOf(ulong layer)
    {
        var layers = LayerRegistry.layers;
        for (int index = 0; index < layers.Count; index++)
            if (layers[index].Value == layer) return index;
        return -1;
    }
}

/// <summary>The project's sorting layers in order; starts with the five built-in layers.</summary>
public static class LayerRegistry
{
    private static LayerDefinition[] _layers = CreateDefaults();

    public static IReadOnlyList<LayerDefinition> layers => Volatile.Read(ref _layers);

    /// <summary>Grows each time the layers are configured.</summary>
    public static int version { get; private set; }

    public static LayerDefinition[] CreateDefaults() =>
    [
        new(1, "Default", true, false, "Default"),
        new(2, "TransparentFX", true, false, "TransparentFX"),
        new(3, "Ignore Raycast", true, false, "IgnoreRaycast"),
        new(4, "Water", true, false, "Water"),
        new(5, "UI", true, true, "UI"),
    ];

    public static void Configure(IEnumerable<LayerDefinition> definitions)
    {
        ArgumentNullException.ThrowIfNull(definitions);
        Volatile.Write(ref _layers, definitions.ToArray());
        version++;
    }

    public static string NameOf(ulong layer)
    {
        int index = SortingLayer.IndexOf(layer);
        return index < 0 ? string.Empty : layers[index].Name;
    }
}

/// <summary>The project's tags; "Untagged" is always defined.</summary>
public static class TagManager
{
    private static HashSet<string> _tags = new(StringComparer.Ordinal) { "Untagged" };

    public static bool IsDefined(string tag) => tag is not null && Volatile.Read(ref _tags).Contains(tag.Trim());

    public static void Configure(IEnumerable<string> tags)
    {
        ArgumentNullException.ThrowIfNull(tags);
        var configured = new HashSet<string>(tags.Select(static tag => tag.Trim()), StringComparer.Ordinal) { "Untagged" };
        Volatile.Write(ref _tags, configured);
    }
}
