using System.Security.Claims;
using Melnoren.Entities.Abstractions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Melnoren.Services;

/// <summary>
/// Stamps created and modified dates and users on whole-record writes. The user is the
/// "preferred_username" claim of the current request, empty outside a request.
/// </summary>
public abstract class BaseService
{
    private readonly IHttpContextAccessor? _accessor;

    protected BaseService(IServiceProvider provider)
    {
        _accessor = provider.GetService<IHttpContextAccessor>();
    }

    protected string GetUser()
    {
        return _accessor?.HttpContext?.User?.FindFirstValue("preferred_username") ?? string.Empty;
    }

    protected void PrepareInsertModel(IEntity entity)
    {
        entity.CreatedDate = DateTime.Now;
        entity.CreatedBy = GetUser();
        PrepareReplaceModel(entity);
    }

    protected void PrepareReplaceModel(IEntity entity)
    {
        entity.LastModified = DateTime.Now;
        entity.LastModifiedBy = GetUser();
    }
}
