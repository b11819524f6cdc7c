using System.Linq.Expressions;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;

namespace Melnoren;

public static class ReflectionExtensions
{
    /// <summary>
    /// True when the type derives from or implements the other, also when the other is an open
    /// generic such as IBaseService&lt;&gt; that the type closes somewhere in its hierarchy.
    /// </summary>
    public static bool IsBasedOn(this Type type, Type other)
    {
        if (other.IsAssignableFrom(type)) return true;
        if (!other.IsGenericTypeDefinition) return false;

        return type.GetInterfaces().Any(x => x.IsGenericType && x.GetGenericTypeDefinition() == other)
            || (type.IsGenericType && type.GetGenericTypeDefinition() == other)
            || (type.BaseType is not null && type.BaseType.IsBasedOn(other));
    }

    public static bool HasAttribute<T>(this MemberInfo member) where T : Attribute
    {
        return member.GetCustomAttribute<T>() is not null;
    }

    /// <summary>
    /// The property a member lambda such as x => x.Category reads, or null.
    /// </summary>
    public static PropertyInfo? GetPropertyInfo(this LambdaExpression expression)
    {
        var body = expression.Body is UnaryExpression unary ? unary.Operand : expression.Body;
        return (body as MemberExpression)?.Member as PropertyInfo;
    }

    public static object GetServiceOrCreateInstance(this IServiceProvider provider, Type type)
    {
        return ActivatorUtilities.GetServiceOrCreateInstance(provider, type);
    }

    /// <summary>
    /// As ConvertUtils.GetDateTime, on any value.
    /// </summary>
    public static DateTime GetDateTime(this object? value, DateTime defaultValue = default)
    {
        return ConvertHelpers.GetDateTime(value, defaultValue);
    }
}
