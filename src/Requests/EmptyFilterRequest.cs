using System.Linq.Expressions;
using Melnoren.Entities.Abstractions;

namespace Melnoren.Requests;

/// <summary>
/// Body of the paged search: a free search text plus the request's own condition.
/// </summary>
public class EmptyFilterRequest<T> where T : IEntity
{
    public string? Text { get; set; }

    /// <summary>
    /// Matches every record unless a derived request narrows it.
    /// </summary>
    public virtual Task<Expression<Func<T, bool>>> ToExpression(IServiceProvider provider)
    {
        return Task.FromResult<Expression<Func<T, bool>>>(x => true);
    }
}
