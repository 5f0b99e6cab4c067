/*
 * Resolves each member's serialized name, ignore flag and order, either from a registered provider
 * or from attributes, and returns the member list a host registers for engine types. Both hooks
 * are static fields published with Volatile. A provider that returns null for a member falls back
 * to the attribute defaults.
 */
using System.Reflection;

namespace MelreTra;

/// <summary>Converts serialized member names to the convention shared by supported formats.</summary>
public static class SerializationMetadata
{
    private static ISerializationMetadataProvider? _provider;
    private static Func<Type, IEnumerable<MemberInfo>>? _objectMembers;

    internal static void RegisterObjectMembers(Func<Type, IEnumerable<MemberInfo>> source)
    {
        ArgumentNullException.ThrowIfNull(source);

        Volatile.Write(ref _objectMembers, source);
    }

    /// <summary>Returns the member set registered for an engine type.</summary>
    public static IEnumerable<MemberInfo> GetObjectMembers(Type type)
    {
        ArgumentNullException.ThrowIfNull(type);

        // Throws until a member source has been registered.
        return Volatile.Read(ref _objectMembers)?.Invoke(type)
            ?? throw new InvalidOperationException("The engine object member source has not been registered.");
    }

    /// <summary>Registers a metadata provider used instead of the default attribute metadata.</summary>
    public static void RegisterProvider(ISerializationMetadataProvider provider)
    {
        ArgumentNullException.ThrowIfNull(provider);

        Volatile.Write(ref _provider, provider);
    }

    /// <summary>Returns the serialization metadata for an object member.</summary>
    public static SerializationMemberInfo GetMember(MemberInfo member)
    {
        return Volatile.Read(ref _provider)?.GetMember(member) ?? GetDefaultMember(member);
    }

    /// <summary>Returns the default metadata derived from the member's attributes.</summary>
    public static SerializationMemberInfo GetDefaultMember(MemberInfo member)
    {
        var attribute = member.GetCustomAttribute<SerializationMemberAttribute>();
        // A non-empty Alias wins. ApplyNamingConventions set to false keeps the CLR name. Every
        // other member, including one without the attribute, is camelCased. Order defaults to 0.
        var serializedName = !string.IsNullOrEmpty(attribute?.Alias)
            ? attribute!.Alias!
            : attribute is { ApplyNamingConventions: false } ? member.Name : CamelCase(member.Name);
        return new SerializationMemberInfo(member.IsDefined(typeof(SerializationIgnoreAttribute), inherit: true), serializedName, attribute?.Order ?? 0);
    }

    private static string CamelCase(string name)
    {
        if (name.Length == 0)
        {
            return name;
        }

        // Each separator is dropped and the character after it is uppercased: "max_speed" becomes
        // "maxSpeed". A trailing separator is kept, so "name_" stays "name_".
        if (name.AsSpan().IndexOfAny('_', '-') >= 0)
        {
            var words = new System.Text.StringBuilder(name.Length);
            for (var index = 0; index < name.Length; index++)
            {
                words.Append(name[index] is '_' or '-' && index + 1 < name.Length
                    ? char.ToUpperInvariant(name[++index])
                    : name[index]);
            }

            name = words.ToString();
        }

        // Only the first character is lowered, so "HitPoints" becomes "hitPoints" and "URLPath"
        // becomes "uRLPath".
        return char.IsUpper(name[0])
            ? char.ToLowerInvariant(name[0]) + name[1..]
            : name;
    }
}
