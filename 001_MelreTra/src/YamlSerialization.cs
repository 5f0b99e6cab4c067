/*
 * Initialize registers a YAML text codec with TextDataSerialization and a metadata provider with
 * SerializationMetadata. The provider starts from the default member metadata and lets YamlDotNet
 * attributes override the name, ignore flag and order.
 */
using System.Reflection;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace MelreTra;

/// <summary>Explicitly installs YamlDotNet metadata, mapping and text conversion providers.</summary>
public static class YamlSerialization
{
    private static readonly YamlTextCodec Codec = new();
    private static readonly MetadataProvider Metadata = new();

    /// <summary>Installs the YAML metadata and text codec.</summary>
    public static void Initialize()
    {
        TextDataSerialization.RegisterCodec(Codec);
        SerializationMetadata.RegisterProvider(Metadata);
    }

    private sealed class MetadataProvider : ISerializationMetadataProvider
    {
        public SerializationMemberInfo GetMember(MemberInfo member)
        {
            var fallback = SerializationMetadata.GetDefaultMember(member);
            var attribute = member.GetCustomAttribute<YamlMemberAttribute>();
            // Alias wins; otherwise, for a member named FirstName, [YamlMember] gives "firstName",
            // ApplyNamingConventions = false gives "FirstName", and no attribute keeps the default
            // name.
            string name = !string.IsNullOrEmpty(attribute?.Alias) ? attribute!.Alias! : attribute is { ApplyNamingConventions: false } ? member.Name : attribute is not null ? CamelCaseNamingConvention.Instance.Apply(member.Name) : fallback.Name;
            // A member is ignored if the default marks it ignored or it carries YamlIgnore,
            // including through inheritance.
            return new(fallback.Ignored || member.IsDefined(typeof(YamlIgnoreAttribute), inherit: true), name, attribute?.Order ?? fallback.Order);
        }
    }
}
