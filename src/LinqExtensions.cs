/*
 * Exposes And, Or and OrElse on predicate expressions and Random on sequences as extension
 * methods, each passing its arguments straight to the matching LinqHelpers method.
 */
using System.Linq.Expressions;
using Microsoft.Extensions.Primitives;

namespace Melnoren;

public static class LinqExtensions
{
    public static Expression<Func<T, bool>> And<T>(this Expression<Func<T, bool>> first,
        Expression<Func<T, bool>> second)
    {
        return LinqHelpers.And(first, second);
    }

    public static Expression<Func<T, bool>> Or<T>(this Expression<Func<T, bool>> first,
        Expression<Func<T, bool>> second)
    {
        return LinqHelpers.Or(first, second);
    }

    public static Expression<Func<T, bool>> OrElse<T>(this Expression<Func<T, bool>> first,
        Expression<Func<T, bool>> second)
    {
        return LinqHelpers.OrElse(first, second);
    }

    /// <summary>
    /// An int size binds here and a long size binds to the overload below, and each forwards the
    /// size with its own type.
    /// </summary>
    public static IEnumerable<T> Random<T>(this IEnumerable<T> elements, int size)
    {
        return LinqHelpers.Random(elements, size);
    }

    public static IEnumerable<T> Random<T>(this IEnumerable<T> elements, long size)
    {
        return LinqHelpers.Random(elements, size);
    }
}
