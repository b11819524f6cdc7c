/*
 * Registers the messaging transports with dependency injection from the "kafka", "rabbit" and
 * "redis" configuration sections, registers producer types found in the entry assembly, and offers
 * two logging helpers for message traffic. Each transport method returns without registering
 * anything when its section is absent. Kafka and Rabbit also need their options to report
 * IsConfigured; they then register the options as a singleton, transient producer handlers, a
 * hosted consumer service and a named health check. The consumer services and handlers later
 * resolve what these methods register.
 */
using Melnoren.Messages.Kafka.Handlers;
using Melnoren.Messages.Kafka.Handlers.Abstractions;
using Melnoren.Messages.Kafka.Healths;
using Melnoren.Messages.Kafka.Options;
using Melnoren.Messages.Kafka.Services;
using Melnoren.Messages.Models;
using Melnoren.Messages.Rabbit.Handlers;
using Melnoren.Messages.Rabbit.Handlers.Abstractions;
using Melnoren.Messages.Rabbit.Healths;
using Melnoren.Messages.Rabbit.Options;
using Melnoren.Messages.Rabbit.Services;
using Melnoren.Messages.Redis.Attributes;
using Melnoren.Messages.Redis.Handlers;
using Melnoren.Messages.Redis.Handlers.Abstractions;
using Melnoren.Messages.Redis.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Logging;
using System.Reflection;
using static Melnoren.Logs.LogExtensions;

namespace Melnoren.Messages;

internal static class MessageExtensions
{
    public static void AddMelnorenMessageKafka(this IServiceCollection services, WebHostBuilderContext context)
    {
        var section = context.Configuration.GetSection("kafka");

        if (!section.Exists()) return;

        var options = new KafkaOptions(section);

        // IsConfigured is decided by KafkaOptions; when it is false, a section that exists
        // registers nothing, not even the health check.
        if (options.IsConfigured)
        {
            services.AddSingleton(options);

            // Both the interface and the concrete type are registered as transient, so every
            // resolution builds a new handler and the two registrations never share one instance.
            services.AddTransient<IKafkaProducerHandler, KafkaProducerHandler>();
            services.AddTransient<KafkaProducerHandler>();

            services.AddHostedService<KafkaConsumerBackgroundService>();

            // The check instance is built once here and reused for every probe under the name
            // kafka; a null failure status makes the framework report Unhealthy when it fails.
            services.AddHealthChecks().AddKafka(options);
        }
    }

    private static IHealthChecksBuilder AddKafka(this IHealthChecksBuilder builder, KafkaOptions options, HealthStatus? failureStatus = default, IEnumerable<string> tags = default, TimeSpan? timeout = default)
    {
        return builder.Add(new HealthCheckRegistration("kafka", new KafkaHealthCheck(options.GetProducerConfig()), failureStatus, tags, timeout));
    }

    public static void AddMelnorenMessageRabbit(this IServiceCollection services, WebHostBuilderContext context)
    {
        var section = context.Configuration.GetSection("rabbit");

        if (!section.Exists()) return;

        var options = new RabbitOptions(section);

        if (options.IsConfigured)
        {
            services.AddSingleton(options);
            
            // RabbitProducerHandler opens its own connection and channel in its constructor, so
            // every transient resolution opens a new connection.
            services.AddTransient<IRabbitProducerHandler, RabbitProducerHandler>();
            services.AddTransient<RabbitProducerHandler>();

            services.AddHostedService<RabbitConsumerBackgroundService>();

            services.AddHealthChecks().AddRabbit(options);
        }
    }

    private static IHealthChecksBuilder AddRabbit(this IHealthChecksBuilder builder, RabbitOptions options, HealthStatus? failureStatus = default, IEnumerable<string> tags = default, TimeSpan? timeout = default)
    {
        return builder.Add(new HealthCheckRegistration("rabbit", new RabbitHealthCheck(options.GetConnectionFactory()), failureStatus, tags, timeout));
    }

    public static void AddMelnorenMessageRedis(this IServiceCollection services, WebHostBuilderContext context)
    {
        var section = context.Configuration.GetSection("redis");

        if (!section.Exists()) return;

        // Redis has no options object, so an existing section is enough. The handlers resolve
        // AsyncLazy<IConnectionMultiplexer> from the container, and this method does not register
        // it.
        services.AddTransient<IRedisProducerHandler, RedisProducerHandler>();
        services.AddTransient<RedisProducerHandler>();

        services.AddHostedService<RedisConsumerBackgroundService>();
    }

    /// <summary>
    /// Only the entry assembly is scanned. A library type deriving from MelnorenProducer&lt;&gt; is
    /// not registered.
    /// </summary>
    public static void AddMelnorenProducers(this IServiceCollection services)
    {
        var assembly = Assembly.GetEntryAssembly();
        if (assembly is null) return;

        var types = assembly.DefinedTypes
            .Where(x => x.IsBasedOn(typeof(MelnorenProducer<>)) && !x.IsAbstract)
            .ToList();

        foreach (var type in types)
        {
            // Each producer is a singleton keyed by its concrete type and built on first
            // resolution by ActivatorUtilities, which fills its constructor parameters from the
            // container.
            services.AddSingleton(type, provider => ActivatorUtilities.CreateInstance(provider, type));
        }
    }

    public static async Task LogConsumerMessage(this ILogger logger, string queue, string message, long duration)
    {
        // The dictionary is built and passed to LogJsonWarning on a thread-pool task. Awaiting it
        // finishes when that call returns, and an exception thrown there reaches the caller.
        await Task.Factory.StartNew(() =>
        {
            // Example: queue orders, message {"id":1} and duration 12 give message = {name:
            // consumer-message, duration: 12} and content = {queue: orders, message: {"id":1}}.
            var values = new Dictionary<string, object>{
                { "message", new { name = "consumer-message", duration } },
                { "content", new { queue, message } }
            };

            logger.LogJsonWarning(new TracingComponent(values));
        });
    }

    public static async Task LogProducerMessage(this ILogger logger, string message, long duration)
    {
        await Task.Factory.StartNew(() =>
        {
            var values = new Dictionary<string, object>{
                { "message", new { name = "producer-message", duration } },
                { "content", new { message } }
            };

            logger.LogJsonWarning(new TracingComponent(values));
        });
    }
}
