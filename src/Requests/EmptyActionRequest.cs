using Melnoren.Entities.Abstractions;
using Melnoren.Services.Abstractions;

namespace Melnoren.Requests;

/// <summary>
/// Body of create and update: a derived request sets its own fields on the update expression.
/// </summary>
public class EmptyActionRequest<T> where T : IEntity
{
    public virtual IUpdateExpression<T> ToExpression(IBaseService<T> service)
    {
        return service.CreateUpdateExpression();
    }
}
