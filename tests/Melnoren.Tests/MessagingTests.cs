/*
 * Integration tests that push messages through the Redis, RabbitMQ and Kafka producers and check
 * the consumer side by reading the JSON log lines of a running example process. MessagingTests
 * share one example process through the "example" collection fixture. They match log lines by a
 * unique product code or GUID, so messages from other tests never satisfy a wait. BrokerDownTests
 * stop or start real broker processes with command-line tools and undo that in finally blocks, so
 * later tests find the brokers as before.
 */
using System.Diagnostics;
using Melnoren.Messages.Kafka.Handlers.Abstractions;
using Melnoren.Messages.Rabbit.Handlers.Abstractions;
using Melnoren.Messages.Redis.Handlers.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using StackExchange.Redis;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Melnoren.Tests;

[Collection("example")]
public class MessagingTests(ExampleFixture fixture)
{
    private readonly ExampleProcess _example = fixture.Example;

    /// <summary>
    /// Waits for count consumer log lines whose message text contains text and returns the lines
    /// found; count lets one wait cover several brokers delivering the same payload.
    /// </summary>
    private Task<List<JObject>> Consumed(string text, int count) =>
        _example.WaitForLogs(x => x["message"] is JObject { } m && m["name"]?.Value<string>() == "consumer-message"
                                  && x["content"]!["message"]!.Value<string>()!.Contains(text), count);

    [Fact]
    public async Task Creating_a_product_sends_it_through_every_broker_to_the_consumer()
    {
        var product = (await _example.PostAsync("api/product/create", new { name = "Bắp cải" }))["body"]!;
        var code = product["code"]!.Value<string>()!;

        // One create writes exactly one producer line but three consumer lines, one per broker,
        // and all three name the "product" queue.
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
        // Each broker gets its own code with a fresh GUID, so each consumer line can be traced to
        // the handler that sent it.
        var codes = new[] { "redis", "rabbit", "kafka" }.ToDictionary(x => x, x => $"{x}-{Guid.NewGuid():N}");

        await host.Services.GetRequiredService<IRedisProducerHandler>().SendAsync("product", new { code = codes["redis"] });
        await host.Services.GetRequiredService<IRabbitProducerHandler>().SendAsync("", "product", new { code = codes["rabbit"] });
        await host.Services.GetRequiredService<IKafkaProducerHandler>().SendAsync("product", new { code = codes["kafka"] });

        // Assert.Single per code shows that each message reached the consumer exactly once.
        foreach (var code in codes.Values)
            Assert.Single(await Consumed(code, 1));

        // Two resolutions of the lazy Redis connection must await to the same multiplexer
        // instance, so the container hands out one shared connection.
        var connection = host.Services.GetRequiredService<AsyncLazy<IConnectionMultiplexer>>();
        Assert.Same(await connection, await host.Services.GetRequiredService<AsyncLazy<IConnectionMultiplexer>>());
    }
}

public class BrokerDownTests
{
    [Fact]
    public async Task A_stopped_rabbit_makes_its_health_entry_unhealthy()
    {
        await using var host = Stands.Host(Stands.Settings());
        var health = host.Services.GetRequiredService<HealthCheckService>();
        // The check is filtered to the "rabbit" entry so that other backends cannot change the
        // status; it must be healthy first, or the later Unhealthy result would prove nothing.
        Assert.Equal(HealthStatus.Healthy, (await health.CheckHealthAsync(x => x.Name == "rabbit")).Status);

        // WaitForExit makes sure the RabbitMQ application has stopped before health is checked
        // again; the finally block starts it again even when the assertion fails, because other
        // tests use the same broker.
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

    [Fact]
    public async Task A_redis_that_is_down_fails_each_send_and_its_queue_is_consumed_once_it_is_up()
    {
        // Nothing listens on port 6390 yet, and the one-second connect and async timeouts make the
        // failing send throw quickly.
        const string url = "127.0.0.1:6390,connectTimeout=1000,asyncTimeout=1000";
        var settings = Stands.Settings();
        settings["redis:url"] = url;
        await using var host = Stands.Host(settings);
        var producer = host.Services.GetRequiredService<IRedisProducerHandler>();
        await Assert.ThrowsAnyAsync<RedisException>(() => producer.SendAsync("product", "lost"));

        // A separate example process on port 5085 points its consumer at the same dead Redis and
        // at an unreachable Kafka, and it must log a consumer exception before Redis is started.
        using var example = new ExampleProcess(5085, ("redis__url", url), ("kafka__url", "127.0.0.1:1"));
        Assert.NotEmpty(await example.WaitForLogs(x => x["message"] is JValue { } v && v.ToString().StartsWith("RedisConsumerHandler consumer exception")));
        // Starts a throwaway Redis on port 6390 with persistence off; daemonized, the command
        // returns once the server is launched, so WaitForExit does not block.
        Process.Start("redis-server", ["--port", "6390", "--bind", "127.0.0.1", "--save", "", "--daemonize", "yes"])!.WaitForExit();
        try
        {
            var code = $"redis-{Guid.NewGuid():N}";
            bool Consumed(JObject x) => x["message"] is JObject { } m && m["name"]?.Value<string>() == "consumer-message"
                                        && x["content"]!["message"]!.Value<string>()!.Contains(code);
            // Each send wakes the subscriber, once the example has subscribed again.
            for (var i = 0; i < 40 && !example.Logs.Any(Consumed); i++, await Task.Delay(1000))
            {
                // Sends can still throw RedisException while the producer reconnects, so the
                // exception is swallowed; the loop makes up to 40 tries one second apart and stops
                // as soon as a matching consumer line appears.
                try
                {
                    await producer.SendAsync("product", new { code });
                }
                catch (RedisException)
                {
                }
            }
            // Fails if no consumer line showed up within those tries.
            Assert.Contains(example.Logs, Consumed);
        }
        finally
        {
            // Stops the temporary server without saving, so the port is free on the next run.
            Process.Start("redis-cli", "-p 6390 shutdown nosave")!.WaitForExit();
        }
    }
}
