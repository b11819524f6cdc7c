using System.Linq.Expressions;

namespace Melnoren;

/// <summary>
/// Internal implementations behind LinqExtensions. The second predicate is rewritten onto the first
/// one's parameter, so the result is one lambda a LINQ provider can translate.
/// </summary>
internal static class LinqHelpers
{
    internal static Expression<Func<T, bool>> And<T>(Expression<Func<T, bool>> first, Expression<Func<T, bool>> second)
    {
        return Combine(first, second, Expression.AndAlso);
    }

    /// <summary>
    /// Logical or of the two predicates, both sides evaluated.
    /// </summary>
    internal static Expression<Func<T, bool>> Or<T>(Expression<Func<T, bool>> first, Expression<Func<T, bool>> second)
    {
        return Combine(first, second, Expression.Or);
    }

    /// <summary>
    /// Short-circuit or of the two predicates.
    /// </summary>
    internal static Expression<Func<T, bool>> OrElse<T>(Expression<Func<T, bool>> first, Expression<Func<T, bool>> second)
    {
        return Combine(first, second, Expression.OrElse);
    }

    /// <summary>
    /// Up to size distinct elements in random order.
    /// </summary>
    internal static IEnumerable<T> Random<T>(IEnumerable<T> elements, long size)
    {
        return elements.OrderBy(_ => System.Random.Shared.Next()).Take((int)Math.Clamp(size, 0, int.MaxValue));
    }

    private static Expression<Func<T, bool>> Combine<T>(Expression<Func<T, bool>> first, Expression<Func<T, bool>> second,
        Func<Expression, Expression, BinaryExpression> merge)
    {
        var body = new ParameterReplacer(second.Parameters[0], first.Parameters[0]).Visit(second.Body);
        return Expression.Lambda<Func<T, bool>>(merge(first.Body, body), first.Parameters);
    }

    private sealed class ParameterReplacer(ParameterExpression from, ParameterExpression to) : ExpressionVisitor
    {
        protected override Expression VisitParameter(ParameterExpression node) => node == from ? to : node;
    }
}
