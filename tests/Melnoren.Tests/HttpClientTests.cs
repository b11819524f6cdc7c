/*
 * Integration tests drive the example app through typed HTTP clients and then read back its logs
 * through ExampleProcess, shared across the "example" collection. They cover a full record round
 * trip, error messages and the number of attempts, forwarding of trace headers, and the JSON log
 * line written for each call. Each test builds a fresh host in InitializeAsync and disposes it
 * afterwards. Clients are created from that host's services, so they use its settings and its
 * HttpContext accessor.
 */
using System.Text;
using Melnoren.Example;
using Melnoren.Https;
using Melnoren.Https.Contents.Abstractions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Melnoren.Tests;

/// <summary>
/// Each record client pairs the name "category" or "product" with the route of the matching example
/// controller.
/// </summary>
public class CategoryClient(IServiceProvider provider) : BaseHttpClient<Category, CategoryFilter, CategoryAction>("category", "api/category", provider);

public class ProductClient(IServiceProvider provider) : BaseHttpClient<Product, ProductFilter, ProductAction>("product", "api/product", provider);

public class BodyClient(IServiceProvider provider) : MelnorenHttpClient("category", "api/category", provider)
{
    /// <summary>
    /// With no retries, each failing send in the logging test yields exactly one http line, and the
    /// expected count of five relies on that.
    /// </summary>
    protected override int Retries => 0;

    public Task SendAsync(IMelnorenContent content) => PostAsync("create", content);

    public Task FetchAsync(string url) => GetAsync(url);
}

[Collection("example")]
public class HttpClientTests(ExampleFixture fixture) : IAsyncLifetime
{
    private readonly ExampleProcess _example = fixture.Example;
    private WebApplication _host = null!;

    public Task InitializeAsync()
    {
        _host = Stands.Host(Stands.Settings());
        return Task.CompletedTask;
    }

    public async Task DisposeAsync() => await _host.DisposeAsync();

    /// <summary>
    /// ActivatorUtilities fills the client's IServiceProvider parameter from the host's services,
    /// so no client needs to be registered.
    /// </summary>
    private T Client<T>() => ActivatorUtilities.CreateInstance<T>(_host.Services);

    [Fact]
    public async Task A_record_client_makes_every_call_of_the_record_api()
    {
        var client = Client<CategoryClient>();

        var created = await client.CreateAsync(new CategoryAction { Name = "Gia vị" });
        Assert.Equal(created.Id, (await client.GetByIdOrCodeAsync(created.Code)).Id);
        // The accent-free search text "gia vi" must still find "Gia vị".
        Assert.Contains((await client.GetByPageAndQuantityAsync(1, 50, new CategoryFilter { Text = "gia vi" })).Models, x => x.Code == created.Code);
        await client.UpdateAsync(created.Code, new CategoryAction { Name = "Gia vị khô" });
        // Unpublishing sets Status to INACTIVE, and the selectize list leaves the record out until
        // it is published again.
        Assert.Equal("INACTIVE", (await client.UnpublishedAsync(created.Code)).Status);
        Assert.DoesNotContain(await client.GetSelectizeAsync(), x => x.Code == created.Code);
        var published = await client.PublishedAsync(created.Code);
        // Publishing restores ACTIVE and keeps the name written by the update.
        Assert.Equal(("ACTIVE", "Gia vị khô"), (published.Status, published.Name));
        Assert.Contains(await client.GetSelectizeAsync(), x => x.Code == created.Code);
        await client.DeleteAsync(created.Code);
        await Assert.ThrowsAsync<CaughtableException>(() => client.GetByIdOrCodeAsync(created.Code));
    }

    [Fact]
    public async Task Error_replies_raise_caughtable_exceptions_after_the_retries()
    {
        // A random suffix keeps the code unique, so the log filter below matches only this test's
        // requests.
        var missing = "missing" + Guid.NewGuid().ToString("N")[..8];
        var notFound = await Assert.ThrowsAsync<CaughtableException>(() => Client<CategoryClient>().GetByIdOrCodeAsync(missing));
        Assert.Equal("Hệ thống gặp sự cố về kết nối. Vui lòng liên hệ quản trị viên", notFound.Message);
        // Four request lines for this uri mean the lookup was tried four times before it failed.
        Assert.Equal(4, (await _example.WaitForLogs(x => x.Category() == "request" && x["message"]!["uri"]!.Value<string>()!.EndsWith(missing), 4)).Count);

        var invalid = await Assert.ThrowsAsync<CaughtableException>(() => Client<ProductClient>().CreateAsync(new ProductAction { Name = "" }));
        // The code and message come from ProductActionValidator's rule for an empty Name.
        Assert.Equal(("400.00", "Tên không được để trống"), (invalid.Code, invalid.Message));

        // "create" takes only POST: 405 with an empty body.
        var empty = await Assert.ThrowsAsync<CaughtableException>(() => Client<BodyClient>().FetchAsync("create"));
        // A reply with an empty body gets the generic message rather than the connection one.
        Assert.Equal("Có lỗi xảy ra, vui lòng liên hệ quản trị viên", empty.Message);
    }

    [Theory]
    [InlineData("x-b3-traceid", "x-b3-spanid")]
    [InlineData("X-B3-TraceId", "X-B3-SpanId")]
    public async Task Calls_made_inside_a_request_forward_its_trace_headers(string traceHeader, string spanHeader)
    {
        // The first 16 hex characters of a new Guid pick out this call's line in the logs.
        var trace = Guid.NewGuid().ToString("N")[..16];
        var context = new DefaultHttpContext();
        context.Request.Headers[traceHeader] = trace;
        context.Request.Headers[spanHeader] = "0123456789abcdef";
        // Setting HttpContext on the host's accessor makes the client's call happen inside that
        // request; the theory runs with lower-case and mixed-case header names.
        _host.Services.GetRequiredService<IHttpContextAccessor>().HttpContext = context;

        await Client<CategoryClient>().GetSelectizeAsync();

        // Exactly one request line carries the trace id, and its span id and x-span-export header
        // show what the client forwarded.
        var line = Assert.Single(await _example.WaitForLogs(x => x["traceId"]?.Value<string>() == trace && x.Category() == "request"));
        Assert.Equal("0123456789abcdef", line["spanId"]!.Value<string>());
        Assert.Equal("false", line["headers"]!["x-span-export"]!.Value<string>());
    }

    [Fact]
    public async Task Each_logged_call_writes_one_json_line_with_its_bodies_shown_or_masked()
    {
        var original = Console.Out;
        var output = new StringWriter();
        // The http log lines are read from standard output; Synchronized serialises writes from
        // other threads, and finally restores the original writer.
        Console.SetOut(TextWriter.Synchronized(output));
        try
        {
            var client = Client<BodyClient>();
            await client.SendAsync(IMelnorenContent.CreateJsonContent(new { name = "Muối" }));
            // The text, form and binary bodies all make the create call throw, and each of them is
            // still expected to log a line.
            foreach (var content in new[]
                     {
                         IMelnorenContent.CreateTextContent("bí mật"),
                         IMelnorenContent.CreateFormContent([new("user", "an"), new("password", "123"), new("tag", "a"), new("tag", "b")]),
                         IMelnorenContent.CreateBinaryContent([1, 2, 3])
                     })
                await Assert.ThrowsAsync<CaughtableException>(() => client.SendAsync(content));
            var records = await Client<CategoryClient>().GetSelectizeAsync();

            List<JObject> lines = [];
            // Polls up to 50 times, 100 ms apart, because lines may appear after the calls return;
            // five are expected: the four sends and the list call.
            for (var i = 0; i < 50 && lines.Count < 5; i++, await Task.Delay(100))
                lines = output.ToString().Split('\n').Where(x => x.StartsWith('{')).Select(JObject.Parse).Where(x => x.Category() == "http").ToList();

            Assert.Equal(5, lines.Count);
            // The list call is the one to the bare route, and its logged response must hold the
            // returned codes in the same order.
            var list = lines.Single(x => x["content"]!["request"]!["url"]!.Value<string>() == "http://127.0.0.1:5080/api/category");
            Assert.Equal(records.Select(x => x.Code), list["content"]!["response"]!["content"]!["content"]!.Select(x => x["code"]!.Value<string>()));
            // Ordering the other four by timestamp lines them up with the send order: JSON, text,
            // form, binary.
            lines = lines.Except([list]).OrderBy(x => x["@timestamp"]!.Value<DateTime>()).ToList();
            var bodies = lines.Select(x => x["content"]!["request"]!["content"]!["content"]!).ToList();
            Assert.Equal("Muối", bodies[0]["name"]!.Value<string>());
            Assert.Equal(200, lines[0]["content"]!["statusCode"]!.Value<int>());
            Assert.True(lines[0]["content"]!["duration"]!.Value<long>() >= 0);
            Assert.All(lines, x => Assert.Equal("http://127.0.0.1:5080/api/category/create", x["content"]!["request"]!["url"]!.Value<string>()));
            // The text body is logged masked, as non-empty Base64 that differs from the plain
            // text.
            Assert.NotEqual("bí mật", bodies[1].Value<string>());
            Assert.NotEmpty(Convert.FromBase64String(bodies[1].Value<string>()!));
            // The logged form drops password and joins the repeated tag values with "|".
            Assert.Equal(new JObject { ["user"] = "an", ["tag"] = "a|b" }, bodies[2]);
            Assert.Equal("<binary>", bodies[3].Value<string>());
        }
        finally
        {
            Console.SetOut(original);
        }
    }
}
