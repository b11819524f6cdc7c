using System.Diagnostics;
using Melnoren.Messages.Kafka.Handlers.Abstractions;
using Melnoren.Messages.Rabbit.Handlers.Abstractions;
using Melnoren.Messages.Redis.Handlers.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Melnoren.Tests;

[Collection("example")]
public class MessagingTests(ExampleFixture fixture)
{
    private readonly ExampleProcess _example = fixture.Example;

    private Task<List<JObject>> Consumed(string text, int count) =>
        _example.WaitForLogs(x => x["message"] is JObject { } m && m["name"]?.Value<string>() == "consumer-message"
                                  && x["content"]!["message"]!.Value<string>()!.Contains(text), count);

    [Fact]
    public async Task Creating_a_product_sends_it_through_every_broker_to_the_consumer()
    {
        var product = (await _example.PostAsync("api/product/create", new { name = "Bắp cải" }))["body"]!;
        var code = product["code"]!.Value<string>()!;

        var produced = await _example.WaitForLogs(x => x["message"] is JObject { } m && m["name"]?.Value<string>() == "producer-message"
                                                       && x["content"]!["message"]!.Value<string>()!.Contains(code));
        Assert.Single(produced);
        var consumed = await Consumed(code, 3);
        Assert.Equal(3, consumed.Count);
        Assert.All(consumed, x => Assert.Equal("product", x["content"]!["queue"]!.Value<string>()));
    }

    [Fact]
    public async Task Producer_handlers_resolve_from_the_container_and_each_reaches_the_consumer()
    {
        await using var host = Stands.Host(Stands.Settings());
        var codes = new[] { "redis", "rabbit", "kafka" }.ToDictionary(x => x, x => $"{x}-{Guid.NewGuid():N}");

        await host.Services.GetRequiredService<IRedisProducerHandler>().SendAsync("product", new { code = codes["redis"] });
        await host.Services.GetRequiredService<IRabbitProducerHandler>().SendAsync("", "product", new { code = codes["rabbit"] });
        await host.Services.GetRequiredService<IKafkaProducerHandler>().SendAsync("product", new { code = codes["kafka"] });

        foreach (var code in codes.Values)
            Assert.Single(await Consumed(code, 1));
    }
}

public class BrokerDownTests
{
    [Fact]
    public async Task A_stopped_rabbit_makes_its_health_entry_unhealthy()
    {
        await using var host = Stands.Host(Stands.Settings());
        var health = host.Services.GetRequiredService<HealthCheckService>();
        Assert.Equal(HealthStatus.Healthy, (await health.CheckHealthAsync(x => x.Name == "rabbit")).Status);

        Process.Start("rabbitmqctl", "stop_app")!.WaitForExit();
        try
        {
            Assert.Equal(HealthStatus.Unhealthy, (await health.CheckHealthAsync(x => x.Name == "rabbit")).Status);
        }
        finally
        {
            Process.Start("rabbitmqctl", "start_app")!.WaitForExit();
        }
    }
}
