/*
 * Tests of how the library wires up a web host. They cover the ping and health endpoints, request
 * logging with B3 trace headers, JSON answer conventions, malformed bodies, Swagger, SignalR,
 * MediatR, Coravel invocables, rereading request bodies and registration through a hosting
 * startup. StartTests use the shared example process. The other tests build their own host through
 * Stands.Host or start a separate ExampleProcess on its own port with environment overrides. That
 * way they can point backends at dead ports or use their own masking key without touching the
 * shared process.
 */
using Coravel.Invocable;
using MediatR;
using Melnoren.Ciphers;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.StackExchangeRedis;
using Melnoren.Logs.Providers.Abstractions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Swashbuckle.AspNetCore.Swagger;
using Xunit;

namespace Melnoren.Tests;

/// <summary>
/// A do-nothing invocable that the host is expected to register; the test checks only that the
/// container can create it.
/// </summary>
public class CleanupInvocable : IInvocable
{
    public Task Invoke() => Task.CompletedTask;
}

[Collection("example")]
public class StartTests(ExampleFixture fixture)
{
    private readonly ExampleProcess _example = fixture.Example;

    [Fact]
    public async Task Pings_answer_pong_and_each_request_writes_one_json_request_line()
    {
        foreach (var path in new[] { "health/ping", "actuator/health", "actuator/health/liveness", "actuator/health/readiness" })
        {
            // A fresh 16-character trace id for each request ties the log line to that one
            // request.
            var trace = Guid.NewGuid().ToString("N")[..16];
            var request = new HttpRequestMessage(HttpMethod.Get, path) { Headers = { { "x-b3-traceid", trace } } };
            var response = await _example.Client.SendAsync(request);

            Assert.Equal("pong", await response.Content.ReadAsStringAsync());
            // Each call writes exactly one request-category log line, carrying the configured
            // application name.
            var lines = await _example.WaitForLogs(x => x["traceId"]?.Value<string>() == trace && x.Category() == "request");
            Assert.Single(lines);
            Assert.Equal("melnoren-example", lines[0]["application_name"]!.Value<string>());
        }

        var upper = Guid.NewGuid().ToString("N")[..16];
        // Header names match whatever their case, and the span id from X-B3-SpanId is logged as
        // given.
        await _example.Client.SendAsync(new HttpRequestMessage(HttpMethod.Get, "health/ping") { Headers = { { "X-B3-TraceId", upper }, { "X-B3-SpanId", "0123456789abcdef" } } });
        var line = Assert.Single(await _example.WaitForLogs(x => x["traceId"]?.Value<string>() == upper && x.Category() == "request"));
        Assert.Equal("0123456789abcdef", line["spanId"]!.Value<string>());
    }

    [Fact]
    public async Task Health_report_has_a_healthy_entry_for_each_configured_backend()
    {
        await _example.PostAsync("api/category/create", new { name = "Sức khỏe" });
        var report = JObject.Parse(await _example.Client.GetStringAsync("health"));

        var entries = (JObject)report["entries"]!;
        // Nine entries, sorted by name before comparing so that registration order does not
        // matter, and each one must be Healthy.
        Assert.Equal(new[] { "elastic", "kafka", "mongo", "ms-category", "opensearch", "rabbit", "redis", "s3", "typesense" },
            entries.Properties().Select(x => x.Name).Order());
        Assert.All(entries.Properties(), x => Assert.Equal("Healthy", x.Value["status"]!.Value<string>()));
    }

    [Fact]
    public async Task Record_answers_follow_the_json_conventions()
    {
        var created = (JObject)(await _example.PostAsync("api/category/create", new { name = "Quy ước" }))["body"]!;

        // createdDate is present, description (not sent) and the text member are left out, and
        // lastModified uses date, space and time with seconds.
        Assert.Contains("createdDate", created.Properties().Select(x => x.Name));
        Assert.DoesNotContain("description", created.Properties().Select(x => x.Name));
        Assert.DoesNotContain("text", created.Properties().Select(x => x.Name));
        Assert.Matches(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}$", created["lastModified"]!.Value<string>());
    }

    [Fact]
    public async Task Malformed_body_answers_400_with_the_validation_code()
    {
        // A body that is not JSON answers 400 with code V000.
        var answer = await _example.PostAsync("api/category/create", "{ not json");

        Assert.Equal(400, answer["status"]!.Value<int>());
        Assert.Equal("V000", answer["body"]!["code"]!.Value<string>());
    }

    [Fact]
    public async Task Swagger_lists_the_routes_and_the_bearer_scheme_when_asked()
    {
        var document = JObject.Parse(await _example.Client.GetStringAsync("swagger/v1/swagger.json"));
        var paths = ((JObject)document["paths"]!).Properties().Select(x => x.Name).ToList();
        Assert.Contains("/api/category/create", paths);
        Assert.Contains("/api/product/{page}/{quantity}", paths);
        // Without the authorization setting the document has no security schemes.
        Assert.Null(document["components"]?["securitySchemes"]);

        // A second host turns on the Bearer scheme and sets a prefix with surrounding spaces,
        // which comes out trimmed as the single server URL.
        await using var host = Stands.Host(new() { ["swagger:authorization"] = "true", ["swagger:prefix"] = " /api/v1/ " });
        var secured = host.Services.GetRequiredService<ISwaggerProvider>().GetSwagger("v1");
        Assert.Contains("Bearer", secured.Components.SecuritySchemes.Keys);
        Assert.Equal("/api/v1/", secured.Servers.Single().Url);
    }

    [Fact]
    public async Task Hosting_extras_register_invocables_the_redis_backplane_and_the_mediator()
    {
        // With a Redis url configured, SignalR uses the Redis hub lifetime manager, and publishing
        // a notification through the mediator must complete without throwing.
        await using var host = Stands.Host(new() { ["redis:url"] = "127.0.0.1:6379" });

        Assert.NotNull(host.Services.GetService<CleanupInvocable>());
        Assert.IsType<RedisHubLifetimeManager<Hub>>(host.Services.GetRequiredService<HubLifetimeManager<Hub>>());
        await host.Services.GetRequiredService<IMediator>().Publish(new Ping());
    }

    private record Ping : INotification;

    [Fact]
    public async Task Request_bodies_can_be_read_again_by_the_endpoint_that_handles_them()
    {
        await using var host = Stands.Host(new());
        host.MapPost("/again", async (HttpRequest request) =>
        {
            // leaveOpen keeps the body open after the first reader; rewinding to 0 works only
            // because UseMelnoren makes the body seekable, since the raw request stream does not
            // support setting Position.
            var first = await new StreamReader(request.Body, leaveOpen: true).ReadToEndAsync();
            request.Body.Position = 0;
            return first + "|" + await new StreamReader(request.Body).ReadToEndAsync();
        });
        // UseMelnoren is applied before the host starts listening on port 5084.
        host.UseMelnoren();
        host.Urls.Add("http://127.0.0.1:5084");
        await host.StartAsync();

        var response = await new HttpClient().PostAsync("http://127.0.0.1:5084/again", new StringContent("thân"));
        // Both reads return the whole body.
        Assert.Equal("thân|thân", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Hosting_startup_registers_the_library_without_ConfigureMelnoren()
    {
        // Naming the assembly as a hosting startup lets it register its services, such as the log
        // format provider, during Build with no explicit configuration call.
        var builder = WebApplication.CreateBuilder(["--hostingStartupAssemblies=Melnoren"]);
        await using var host = builder.Build();

        Assert.NotNull(host.Services.GetService<ILogFormatProvider>());
    }
}

public class DownTests
{
    [Fact]
    public async Task Backends_that_do_not_answer_are_unhealthy_and_a_failing_record_call_answers_400()
    {
        // Every backend except RabbitMQ points at port 1, where nothing answers; the short Mongo
        // timeouts make the failing record call return quickly.
        using var example = new ExampleProcess(5081,
            ("mongo__connection_string", "mongodb://127.0.0.1:1/?serverSelectionTimeoutMS=500&connectTimeoutMS=500"),
            ("redis__url", "127.0.0.1:1"), ("kafka__url", "127.0.0.1:1"), ("s3__url", "http://127.0.0.1:1"),
            ("elastic__url", "http://127.0.0.1:1"), ("opensearch__url", "http://127.0.0.1:1"), ("typesense__port", "1"),
            ("http__category__url", "http://127.0.0.1:1"));

        // The failed query answers HTTP 400 with code 500 and writes an exception log line.
        var answer = await example.PostAsync("api/category/1/10", new { });
        Assert.Equal(400, answer["status"]!.Value<int>());
        Assert.Equal("500", answer["body"]!["code"]!.Value<string>());
        Assert.NotEmpty(await example.WaitForLogs(x => x.Category() == "exception"));

        var entries = (JObject)JObject.Parse(await (await example.Client.GetAsync("health")).Content.ReadAsStringAsync())["entries"]!;
        foreach (var name in new[] { "mongo", "redis", "kafka", "s3", "elastic", "opensearch", "typesense", "ms-category" })
            Assert.Equal("Unhealthy", entries[name]!["status"]!.Value<string>());
        // RabbitMQ was not overridden, so it stays healthy.
        Assert.Equal("Healthy", entries["rabbit"]!["status"]!.Value<string>());
    }
}

public class MaskingKeyTests
{
    [Fact]
    public async Task The_masking_key_setting_is_the_key_that_logged_values_are_encrypted_with()
    {
        // A separate example process on port 5083 with its own masking key; Kafka points at port
        // 1.
        using var example = new ExampleProcess(5083, ("masking_key", "khóa riêng"), ("kafka__url", "127.0.0.1:1"));
        await example.Client.GetAsync("health/ping?q=1");

        var line = Assert.Single(await example.WaitForLogs(x => x.Category() == "request" && x["request"]!["param"]!.Value<string>() != ""));
        // The logged query string must equal the same text encrypted with that key, so logging
        // uses the configured key and the encryption is repeatable.
        Assert.Equal("?q=1".EncryptRijndael("khóa riêng"), line["request"]!["param"]!.Value<string>());
    }
}
