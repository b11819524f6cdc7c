/*
 * Defines a Category record and serves it through a create, read, update and delete API at
 * api/category. The filter narrows searches by Status. The action request passes Name and
 * Description to an update expression that the service builds. The Mongo-backed service stores the
 * records, and the controller exposes them through the shared base controller.
 */
using System.Linq.Expressions;
using Melnoren.Controllers;
using Melnoren.Entities;
using Melnoren.Requests;
using Melnoren.Services.Abstractions;
using Melnoren.Services.Mongo;
using Microsoft.AspNetCore.Mvc;

namespace Melnoren.Example;

public class Category : BaseEntity
{
}

public class CategoryFilter : EmptyFilterRequest<Category>
{
    public string? Status { get; set; }

    public override Task<Expression<Func<Category, bool>>> ToExpression(IServiceProvider provider)
    {
        // A null or empty Status falls back to the base condition, which matches every record, so
        // omitting it lists all categories.
        if (string.IsNullOrEmpty(Status)) return base.ToExpression(provider);

        return Task.FromResult<Expression<Func<Category, bool>>>(x => x.Status == Status);
    }
}

public class CategoryAction : EmptyActionRequest<Category>
{
    public string? Name { get; set; }
    public string? Description { get; set; }

    public override IUpdateExpression<Category> ToExpression(IBaseService<Category> service)
    {
        // Name and Description are passed as they are, null included; this request sets no other
        // field.
        return service.CreateUpdateExpression().Set(x => x.Name, Name).Set(x => x.Description, Description);
    }
}

public interface ICategoryService : IBaseService<Category>
{
}

public class CategoryService : MongoService<Category>, ICategoryService
{
    public CategoryService(IServiceProvider provider) : base(provider)
    {
    }
}

[ApiController]
[Route("api/category")]
public class CategoryController : BaseController<Category, CategoryFilter, CategoryAction>
{
    public CategoryController(IServiceProvider provider) : base(provider)
    {
    }
}
