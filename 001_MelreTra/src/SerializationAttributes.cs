namespace MelreTra;

/// <summary>
/// Runtime-neutral data serialization policy. These annotations only name and omit ordinary data members.
/// </summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public sealed class SerializationIgnoreAttribute : Attribute;

/// <summary>
/// An Alias that is empty or whitespace is ignored by the JSON policy, and naming falls back to the
/// convention rule.
/// </summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public sealed class SerializationMemberAttribute : Attribute
{
    /// <summary>Explicit serialized name. It wins over naming conventions.</summary>
    public string? Alias { get; set; }

    /// <summary>Serialized declaration order.</summary>
    public int Order { get; set; }

    /// <summary>Whether naming conventions may adjust this declaration's serialized name.</summary>
    public bool ApplyNamingConventions { get; set; } = true;
}

/// <summary>
/// Resolved naming for one member: whether it is skipped, its serialized name and its order.
/// </summary>
public readonly record struct SerializationMemberInfo(bool Ignored, string Name, int Order);
