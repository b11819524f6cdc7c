/*
 * Extends Newtonsoft's default contract building so that members carrying JsonExclude are never
 * written and members carrying JsonMask are read and written through MaskValueProvider.
 */
using System.Reflection;
using Melnoren.Attributes;
using Melnoren.Serializations.Json.Resolvers.Providers;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Melnoren.Serializations.Json.Resolvers;

internal class MelnorenContractResolver : DefaultContractResolver
{
    protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
    {
        var property = base.CreateProperty(member, memberSerialization);
        if (member.GetCustomAttribute<JsonExcludeAttribute>() != null)
        {
            // ShouldSerialize only affects writing, so an excluded member can still be filled
            // during deserialization.
            property.ShouldSerialize = _ => false;
        }

        if (member.GetCustomAttribute<JsonMaskAttribute>() != null)
        {
            // The base property is built first, so naming and other attribute settings stay in
            // place and only the value access is swapped.
            property.ValueProvider = new MaskValueProvider(member);
        }

        return property;
    }
}
