/*
 * Compiles expression-tree delegates that read or write a field or property through object-typed
 * arguments, so a value provider can access a member repeatedly without reflection calls. Each
 * builder casts the instance to the member's declaring type, wraps the member access or setter
 * call, and converts between object and the member type through EnsureCastExpression, which boxes,
 * unboxes or casts as needed.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;

namespace Melnoren.Serializations.Json;

internal class MaskReflectionDelegateFactory
{
    /// <summary>
    /// Dispatches on the member kind; only fields and properties are supported, and anything else
    /// throws ArgumentException.
    /// </summary>
    public static Func<T, object> CreateGet<T>(MemberInfo memberInfo)
    {
        switch (memberInfo)
        {
            case FieldInfo fieldInfo: return CreateGet<T>(fieldInfo);
            case PropertyInfo propertyInfo: return CreateGet<T>(propertyInfo);
            default: throw new ArgumentException("Can't not create getter for member info", nameof(memberInfo));
        }
    }
    
    public static Func<T, object> CreateGet<T>(PropertyInfo propertyInfo)
    {
        ArgumentNullException.ThrowIfNull(propertyInfo, nameof(propertyInfo));
        
        var instanceType = typeof(T);
        var objectType = typeof(object);
        var instanceParameter = Expression.Parameter(instanceType, "instance"); 
        
        // Passing true also finds non-public getters, so a private getter works.
        var method = propertyInfo.GetGetMethod(true);
        if (method is null) throw new ArgumentException("Property does not have a getter."); 
        
        Expression expression;
        if (method.IsStatic)
        {
            // For a static property the instance argument is accepted but never used.
            expression = Expression.MakeMemberAccess(null, propertyInfo);
        }
        else
        {
            // With T as object the instance is first converted to the declaring type, so a wrong
            // target type fails with InvalidCastException when the delegate runs.
            expression = Expression.MakeMemberAccess(EnsureCastExpression(instanceParameter, propertyInfo.DeclaringType!), propertyInfo);
        }
        // Boxes value-type results, so an int property holding 5 returns a boxed 5; reference
        // results pass through unchanged.
        expression = EnsureCastExpression(expression, objectType); 
        
        return (Func<T, object>)Expression.Lambda(typeof(Func<T, object>), expression, instanceParameter).Compile(); 
    }

    public static Func<T, object> CreateGet<T>(FieldInfo fieldInfo)
    {
        ArgumentNullException.ThrowIfNull(fieldInfo, nameof(fieldInfo));
        
        var type = typeof(T);
        var instanceParameter = Expression.Parameter(type, "source"); 
        
        Expression expression;
        if (fieldInfo.IsStatic)
        {
            expression = Expression.Field(null, fieldInfo);
        }
        else
        {
            expression = Expression.Field(EnsureCastExpression(instanceParameter, fieldInfo.DeclaringType!), fieldInfo);
        }
        expression = EnsureCastExpression(expression, typeof(object)); 
        
        // Without an explicit delegate type, the lambda type is inferred from the parameter and
        // body types, here T and object, which matches the cast.
        return (Func<T, object>)Expression.Lambda(expression, instanceParameter).Compile();
    }

    public static Action<T, object> CreateSet<T>(MemberInfo memberInfo)
    {
        switch (memberInfo)
        {
            case FieldInfo fieldInfo: return CreateSet<T>(fieldInfo);
            case PropertyInfo propertyInfo: return CreateSet<T>(propertyInfo);
            default: throw new ArgumentException("Can't not create setter for member info", nameof(memberInfo));
        }
    }
    
    public static Action<T, object> CreateSet<T>(FieldInfo fieldInfo)
    {
        ArgumentNullException.ThrowIfNull(fieldInfo, nameof(fieldInfo));
        
        var instanceType = typeof(T);
        var instanceParameter = Expression.Parameter(instanceType, "source"); 
        var valueParameter = Expression.Parameter(typeof(object), "value");
        
        Expression fieldExpression;
        if (fieldInfo.IsStatic)
        {
            fieldExpression = Expression.Field(null, fieldInfo);
        }
        else
        {
            fieldExpression = Expression.Field(EnsureCastExpression(instanceParameter, fieldInfo.DeclaringType!), fieldInfo);
        }
        
        // Converting the object value to the field type means that a null assigned to an int field
        // stores 0.
        Expression valueExpression = EnsureCastExpression(valueParameter, fieldExpression.Type);
        
        var assignExpression = Expression.Assign(fieldExpression, valueExpression);
        
        return (Action<T, object>)Expression.Lambda(typeof(Action<T, object>), assignExpression, instanceParameter, valueParameter).Compile();
    }

    public static Action<T, object> CreateSet<T>(PropertyInfo propertyInfo)
    {
        ArgumentNullException.ThrowIfNull(propertyInfo, nameof(propertyInfo));
        
        var instanceType = typeof(T);
        var objectType = typeof(object);
        var instanceParameter = Expression.Parameter(instanceType, "instance"); 
        var valueParameter = Expression.Parameter(objectType, "value");
        
        Expression valueExpression = EnsureCastExpression(valueParameter, propertyInfo.PropertyType);
        
        // Non-public setters are included; a get-only property throws ArgumentException.
        var method = propertyInfo.GetSetMethod(true);
        if (method is null) throw new ArgumentException("Property does not have a setter."); 
        
        Expression expression;
        if (method.IsStatic)
        {
            // The setter method is called directly with the converted value instead of through a
            // property assignment node.
            expression = Expression.Call(method, valueExpression); 
        }
        else
        {
            expression = Expression.Call(EnsureCastExpression(instanceParameter, propertyInfo.DeclaringType!), method, valueExpression); 
        }
        
        return (Action<T, object>)Expression.Lambda(typeof(Action<T, object>), expression, instanceParameter, valueParameter).Compile(); 
    }

    private static Expression EnsureCastExpression(Expression expression, Type targetType, bool allowWidening = false)
    {
        var expressionType = expression.Type;
        // No conversion is needed when the types match or when a reference type is already
        // assignable, for example string to object.
        if (expressionType == targetType || (!expressionType.IsValueType && targetType.IsAssignableFrom(expressionType)))
        {
            return expression;
        }
        
        if (targetType.IsValueType)
        {
            // A value-type target is unboxed from the object expression.
            Expression convertExpression = Expression.Unbox(expression, targetType);
            
            if (allowWidening && targetType.IsPrimitive)
            {
                var targetMethod = typeof(Convert).GetMethod("To" + targetType.Name, new[] { typeof(object) });
                if (targetMethod is not null)
                {
                    convertExpression = Expression.Condition(Expression.TypeIs(expression, targetType), convertExpression,
                        Expression.Call(targetMethod, expression));
                }
            }
                        
            // A null object unboxes to default(targetType) instead of throwing, so null becomes 0
            // for int or false for bool.
            return Expression.Condition(Expression.Equal(expression, Expression.Constant(null, typeof(object))),
                Expression.Default(targetType), convertExpression);
        }
        
        // A reference target gets a checked cast, and a value-type source going to object is
        // boxed.
        return Expression.Convert(expression, targetType);
    }
}
