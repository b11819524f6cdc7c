/*
 * End-to-end tests of the category and product record APIs of the running example process, plus
 * direct calls to the Mongo-backed services inside an in-process host. RecordTests post JSON to
 * the shared example and read each answer's "status" and "body", checking codes, search,
 * publishing, updates, deletion, joins and validation. ServiceCallTests build CategoryService and
 * ProductService from a host's container against a GUID-named database. Each of those tests
 * therefore starts from an empty store, and its counts and orderings see no other test's data.
 */
using Melnoren.Example;
using Melnoren.Services.Mongo;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using MongoDB.Driver;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Melnoren.Tests;

[Collection("example")]
public class RecordTests(ExampleFixture fixture)
{
    private readonly ExampleProcess _example = fixture.Example;

    /// <summary>
    /// Posts to the create route of a record type and returns the created record from the answer
    /// body.
    /// </summary>
    private async Task<JObject> Create(string route, object body) => (JObject)(await _example.PostAsync($"api/{route}/create", body))["body"]!;

    [Fact]
    public async Task Category_records_go_through_every_route_of_the_record_api()
    {
        var created = await Create("category", new { name = "Cà chua", description = "Đỏ" });
        var code = created["code"]!.Value<string>()!;
        // A code is the current year and month as six digits, then five digits and three uppercase
        // letters or digits, 14 characters in all; a new record starts as ACTIVE.
        Assert.Matches($@"^{DateTime.Now:yyyyMM}\d{{5}}[A-Z0-9]{{3}}$", code);
        Assert.Equal("ACTIVE", created["status"]!.Value<string>());

        Assert.Equal(code, (await _example.PostAsync($"api/category/{created["id"]}"))["body"]!["code"]!.Value<string>());
        // Search text without diacritics still finds the accented name, and on a page of 50 the
        // total count must equal the number of models returned.
        var found = await _example.PostAsync("api/category/1/50", new { text = "ca chua" });
        Assert.Contains(code, found["body"]!["models"]!.Select(x => x["code"]!.Value<string>()));
        Assert.Equal(found["body"]!["count"]!.Value<int>(), found["body"]!["models"]!.Count());
        // code[..8] is the year, month and first two digits; on a one-item page the count may
        // exceed one while models holds a single record, so count is the total number of matches,
        // not the page length.
        var byPrefix = await _example.PostAsync("api/category/1/1", new { text = code[..8] });
        Assert.True(byPrefix["body"]!["count"]!.Value<int>() >= 1);
        Assert.Single(byPrefix["body"]!["models"]!);

        async Task<IEnumerable<string>> Listed() => (await _example.PostAsync("api/category"))["body"]!.Select(x => x["code"]!.Value<string>()!);
        // Unpublishing hides the record from the plain list but keeps it findable with the
        // INACTIVE status filter; publishing brings it back into the list.
        await _example.PostAsync($"api/category/unpublished/{code}");
        Assert.DoesNotContain(code, await Listed());
        Assert.Contains(code, (await _example.PostAsync("api/category/1/50", new { status = "INACTIVE" }))["body"]!["models"]!.Select(x => x["code"]!.Value<string>()));
        await _example.PostAsync($"api/category/published/{code}");
        Assert.Contains(code, await Listed());

        // The update changes the name but must leave createdDate as it was at creation.
        Assert.Equal(200, (await _example.PostAsync($"api/category/update/{code}", new { name = "Cà chua bi" }))["status"]!.Value<int>());
        var updated = (await _example.PostAsync($"api/category/{code}"))["body"]!;
        Assert.Equal(("Cà chua bi", created["createdDate"]!.Value<string>()), (updated["name"]!.Value<string>(), updated["createdDate"]!.Value<string>()));

        Assert.Equal(200, (await _example.PostAsync($"api/category/delete/{code}"))["status"]!.Value<int>());
        // After the delete, reading, updating, deleting, publishing and unpublishing by the code
        // all answer 404 with the not-found message naming the code.
        foreach (var route in new[] { "", "update/", "delete/", "published/", "unpublished/" })
        {
            var missing = await _example.PostAsync($"api/category/{route}{code}", new { name = "x" });
            Assert.Equal(404, missing["status"]!.Value<int>());
            Assert.Equal($"Không tìm thấy bản ghi với mã {code}", missing["body"]!["message"]!.Value<string>());
        }
    }

    [Fact]
    public async Task Product_views_carry_their_category_and_filter_by_its_condition()
    {
        // A second category exists, so the product view must join the category named by
        // categoryCode rather than the only one present.
        await Create("category", new { name = "Khác" });
        var category = await Create("category", new { name = "Rau" });
        var product = await Create("product", new { name = "Cà rốt", categoryCode = category["code"], price = 12.5 });

        var view = (await _example.PostAsync($"api/product/{product["code"]}"))["body"]!;
        Assert.Equal(category["code"]!.Value<string>(), view["category"]!["code"]!.Value<string>());
        // The decimal price comes back unchanged as 12.5.
        Assert.Equal(12.5m, view["price"]!.Value<decimal>());

        // The category is new, so filtering by its code finds only this product, and the page
        // entry carries the joined category name.
        var page = (await _example.PostAsync("api/product/1/10", new { categoryCode = category["code"] }))["body"]!;
        Assert.Equal(1, page["count"]!.Value<int>());
        Assert.Equal("Rau", page["models"]![0]!["category"]!["name"]!.Value<string>());
    }

    [Fact]
    public async Task Validation_rule_sets_refuse_an_empty_name_and_store_nothing()
    {
        var product = await Create("product", new { name = "Hành" });
        // Total product count before the invalid calls, read from a one-item page with an empty
        // filter.
        var before = (await _example.PostAsync("api/product/1/1", new { }))["body"]!["count"]!.Value<int>();

        var create = await _example.PostAsync("api/product/create", new { name = "" });
        var update = await _example.PostAsync($"api/product/update/{product["code"]}", new { name = "" });

        // Create and update with an empty name both answer 400 with code 400.00 and a short
        // message.
        foreach (var answer in new[] { create, update })
        {
            Assert.Equal(400, answer["status"]!.Value<int>());
            Assert.Equal("400.00", answer["body"]!["code"]!.Value<string>());
            Assert.NotNull(answer["body"]!["shortMessage"]);
        }
        // Neither call stored anything: the count is unchanged and the existing product keeps its
        // name.
        Assert.Equal(before, (await _example.PostAsync("api/product/1/1", new { }))["body"]!["count"]!.Value<int>());
        Assert.Equal("Hành", (await _example.PostAsync($"api/product/{product["code"]}"))["body"]!["name"]!.Value<string>());
    }
}

public class ServiceCallTests
{
    [Fact]
    public async Task MongoService_calls_insert_with_codes_upsert_count_distinct_pick_and_index()
    {
        var settings = Stands.Settings();
        // A fresh database for each run, so counts and sorting see only this test's records.
        settings["mongo:database"] = "services-" + Guid.NewGuid().ToString("N");
        await using var host = Stands.Host(settings);
        // ActivatorUtilities builds the service, taking its dependencies from the host's
        // container.
        var service = ActivatorUtilities.CreateInstance<CategoryService>(host.Services);
        // A database with no collections yet is reachable, so healthy.
        Assert.Equal(HealthStatus.Healthy, (await host.Services.GetRequiredService<HealthCheckService>().CheckHealthAsync(x => x.Name == "mongo")).Status);

        await service.InsertOne(new Category { Name = "A" });
        // Records without a code get a generated one of eleven digits and three uppercase letters
        // or digits, while the explicit FIXED code is kept; CreatedDate is filled in on insert.
        await service.InsertMany([new Category { Name = "B" }, new Category { Name = "C", Code = "FIXED" }]);
        var all = await service.GetByExpression(x => true, service.CreateSortExpression().Ascending(x => x.Name));
        Assert.Equal(["A", "B", "C"], all.Select(x => x.Name));
        Assert.All(all.Take(2), x => Assert.Matches(@"^\d{11}[A-Z0-9]{3}$", x.Code));
        Assert.Equal("FIXED", all[2].Code);
        Assert.NotEqual(default, all[0].CreatedDate);

        // Upsert by name: A exists and gets its description set, D does not exist and is inserted,
        // so the total rises from 3 to 4 and two records carry a "bulk" description.
        await service.BulkUpsert(["A", "D"], name => x => x.Name == name, name => service.CreateUpdateExpression().Set(x => x.Description, "bulk " + name), 1);
        Assert.Equal(4, await service.Count(x => true));
        Assert.Equal(2, await service.Count(x => x.Description.StartsWith("bulk")));
        // Count with a string argument counts the records that have that code.
        Assert.Equal(1, await service.Count("FIXED"));
        Assert.Equal(["A", "B", "C", "D"], (await service.Distinct(x => true, x => x.Name)).Order());
        // Sorted by name the records are A, B, C, D, and position 3 returns C, so positions count
        // from one.
        Assert.Equal("C", (await service.GetSingleByExpression(x => true, service.CreateSortExpression().Ascending(x => x.Name), 3)).Name);

        // Only A has the description "bulk A", so exactly one record gets status DONE.
        await service.BulkUpdateMany(["bulk A"], text => x => x.Description == text, _ => service.CreateUpdateExpression().Set(x => x.Status, "DONE"), 10);
        Assert.Equal(1, await service.Count(x => x.Status == "DONE"));

        // CreateIndexes must create an index with this name on the Category collection.
        await service.CreateIndexes();
        var indexes = await (await host.Services.GetRequiredService<IMongoDatabase>().GetCollection<Category>("Category").Indexes.ListAsync()).ToListAsync();
        Assert.Contains(indexes, x => x["name"] == "category_code_name_created");
    }

    [Fact]
    public async Task MongoService_view_pages_skip_whole_pages_of_the_default_size_and_joins_render_alike_each_time()
    {
        var settings = Stands.Settings();
        settings["mongo:database"] = "views-" + Guid.NewGuid().ToString("N");
        await using var host = Stands.Host(settings);
        var service = ActivatorUtilities.CreateInstance<ProductService>(host.Services);
        // Eleven products named P01 to P11.
        await service.InsertMany(Enumerable.Range(1, 11).Select(x => new Product { Name = $"P{x:00}" }).ToList());
        var sort = service.CreateSortExpression().Ascending(x => x.Name);

        // Page 2 with quantity 0 returns only P11 out of 11, so a zero quantity falls back to a
        // page size of ten and page 2 skips the first ten; the plain and search variants must
        // agree.
        foreach (var page in new[] { await service.GetViewPagingByExpression(2, 0, x => true, sort), await service.SearchViewPagingByExpression(2, 0, "", x => true, sort) })
            Assert.Equal((11, "P11"), (page.Count, string.Join(",", page.Models.Select(x => x.Name))));

        // Rendering the same join pipeline twice must give identical text.
        var joined = host.Services.GetRequiredService<IMongoDatabase>().GetCollection<Product>("Product").Aggregate().As<ProductView>().Include(x => x.Category);
        Assert.Equal(joined.ToString(), joined.ToString());
    }
}
