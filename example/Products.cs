/*
 * Defines a Product record that carries a category code and a price, and serves it at api/product.
 * Searches filter by CategoryCode, and create and update requests write Name, CategoryCode and
 * Price; Name must be non-empty under both rule sets. Reads return ProductView, whose Category is
 * filled from the category whose Code matches CategoryCode. After each command, the controller
 * reads the record back and publishes it through a producer attributed for RabbitMQ, Kafka and
 * Redis under the name product. The consumer listens on the same name and does nothing with what
 * arrives.
 */
using System.Linq.Expressions;
using FluentValidation;
using Melnoren.Attributes;
using Melnoren.Controllers;
using Melnoren.Entities;
using Melnoren.Messages;
using Melnoren.Messages.Kafka.Attributes;
using Melnoren.Messages.Rabbit.Attributes;
using Melnoren.Messages.Redis.Attributes;
using Melnoren.Requests;
using Melnoren.Services.Abstractions;
using Melnoren.Services.Mongo;
using Microsoft.AspNetCore.Mvc;
using MongoDB.Driver;

namespace Melnoren.Example;

public class Product : BaseEntity
{
    public string? CategoryCode { get; set; }
    public decimal Price { get; set; }
}

public class ProductView : Product
{
    /// <summary>
    /// The attribute ties Category to this product's CategoryCode and the category's Code; the
    /// service's view aggregate below includes it.
    /// </summary>
    [ReferenceFor("Category", "CategoryCode", "Code", "Category")]
    public Category? Category { get; set; }
}

public class ProductFilter : EmptyFilterRequest<Product>
{
    public string? CategoryCode { get; set; }

    public override Task<Expression<Func<Product, bool>>> ToExpression(IServiceProvider provider)
    {
        // Without a CategoryCode, the base condition matches every product.
        if (string.IsNullOrEmpty(CategoryCode)) return base.ToExpression(provider);

        return Task.FromResult<Expression<Func<Product, bool>>>(x => x.CategoryCode == CategoryCode);
    }
}

public class ProductAction : EmptyActionRequest<Product>
{
    public string? Name { get; set; }
    public string? CategoryCode { get; set; }
    /// <summary>
    /// Price is a non-nullable decimal, so a body that omits it passes 0 to Set.
    /// </summary>
    public decimal Price { get; set; }

    public override IUpdateExpression<Product> ToExpression(IBaseService<Product> service)
    {
        return service.CreateUpdateExpression().Set(x => x.Name, Name).Set(x => x.CategoryCode, CategoryCode).Set(x => x.Price, Price);
    }
}

public class ProductActionValidator : AbstractValidator<ProductAction>
{
    public ProductActionValidator()
    {
        // Both rule sets hold the same non-empty Name rule; the tests expect this message back
        // with code 400.00 when creating a product with an empty name.
        RuleSet("create", () => RuleFor(x => x.Name).NotEmpty().WithMessage("Tên không được để trống"));
        RuleSet("update", () => RuleFor(x => x.Name).NotEmpty().WithMessage("Tên không được để trống"));
    }
}

public interface IProductService : IBaseService<Product, ProductView>
{
}

public class ProductService : MongoService<Product, ProductView>, IProductService
{
    public ProductService(IServiceProvider provider) : base(provider)
    {
    }

    /// <summary>
    /// As&lt;ProductView&gt; retypes the pipeline, and Include(x =&gt; x.Category) fills the
    /// referenced category on each view.
    /// </summary>
    protected override IAggregateFluent<ProductView> ConvertToViewAggreagate(IAggregateFluent<Product> mappings)
        => mappings.As<ProductView>().Include(x => x.Category);
}

[RabbitProducer("", "product")]
[KafkaProducer("product")]
[RedisProducer("product")]
public class ProductProducer : MelnorenProducer<Product>
{
    public ProductProducer(IServiceProvider provider, ILogger<MelnorenProducer<Product>> logger) : base(provider, logger)
    {
    }
}

[RabbitConsumer("product")]
[KafkaConsumer("product", "example")]
[RedisConsumer("product")]
public class ProductConsumer : MelnorenConsumer<Product>
{
    public ProductConsumer(IServiceProvider provider, ILogger<MelnorenConsumer<Product>> logger) : base(provider, logger)
    {
    }

    /// <summary>
    /// Each message received is completed at once without any effect.
    /// </summary>
    public override Task ExecuteAsync(string queue, Product value, CancellationToken token) => Task.CompletedTask;
}

[ApiController]
[Route("api/product")]
public class ProductController : BaseController<Product, ProductView, ProductFilter, ProductAction>
{
    private readonly IProductService _service;
    private readonly ProductProducer _producer;

    public ProductController(IServiceProvider provider, IProductService service, ProductProducer producer) : base(provider)
    {
        _service = service;
        _producer = producer;
    }

    /// <summary>
    /// Sends the changed product out to every broker; a deleted one goes out by its code alone.
    /// </summary>
    protected override async Task PostExecuteAsync(string command, string code, object? value = null)
    {
        // The record is read back by code rather than taken from value, so the message carries
        // what was stored; after a delete the lookup gives null and a Product holding only the
        // code goes out.
        await _producer.SendAsync(await _service.GetByIdOrCode(code) ?? new Product { Code = code });
    }
}
