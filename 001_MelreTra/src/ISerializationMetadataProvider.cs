/*
 * Maps a reflected MemberInfo to a SerializationMemberInfo describing that member.
 */
using System.Reflection;

namespace MelreTra;

public interface ISerializationMetadataProvider
{
    SerializationMemberInfo GetMember(MemberInfo member);
}
