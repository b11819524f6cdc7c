/*
 * Reads and writes one JsonMask member. On serialization, the member's value is turned into a
 * string and passed with the masking_key setting through RijndaelCipher.EncryptRijndael, and that
 * result is emitted. On deserialization, the incoming value is assigned unchanged.
 */
using System;
using Melnoren.Ciphers;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Melnoren.Serializations.Json.Resolvers.Providers;

internal class MaskValueProvider : IValueProvider
{
    private readonly System.Reflection.MemberInfo _memberInfo;
    /// <summary>
    /// Built on first use and then reused for every later call on this member.
    /// </summary>
    private Func<object, object?>? _getter;
    private Action<object, object?>? _setter;
    
    public MaskValueProvider(System.Reflection.MemberInfo memberInfo)
    {
        _memberInfo = memberInfo;
    }
    
    public void SetValue(object target, object? value)
    {
        try
        {
            _setter ??= MaskReflectionDelegateFactory.CreateSet<object>(_memberInfo);
            _setter(target, value);
        }
        catch (Exception ex)
        {
            // Any failure, including a failure to build the delegate, is rethrown as
            // JsonSerializationException naming the member and the target type.
            throw new JsonSerializationException($"Error setting value to '{_memberInfo.Name}' on '{target.GetType()}'.", ex);
        }
    }

    public object GetValue(object target)
    {
        try
        {
            _getter ??= MaskReflectionDelegateFactory.CreateGet<object>(_memberInfo);
            // A null member value becomes an empty string before conversion.
            return RijndaelCipher.EncryptRijndael(ConvertUtils.GetString(_getter(target) ?? string.Empty, null) ?? string.Empty, AppSettings.Get("masking_key") ?? "MASK_KEY_PLACEHOLDER_0123456789A");
        }
        catch (Exception ex)
        {
            throw new JsonSerializationException($"Error getting value from '{_memberInfo.Name}' on '{target.GetType()}'.", ex);
        }
    }
}
