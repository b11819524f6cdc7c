/*
 * Reports Kafka health by building a short-lived admin client from the producer config and
 * requesting cluster metadata within five seconds. A reply that lists no brokers, or any exception
 * such as a timeout, yields the status set on the registration rather than a fixed Unhealthy.
 */
using Confluent.Kafka;
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace Melnoren.Messages.Kafka.Healths;

/// <summary>
/// Healthy when the cluster answers a metadata request with at least one broker.
/// </summary>
internal class KafkaHealthCheck : IHealthCheck
{
    private readonly ProducerConfig _config;

    public KafkaHealthCheck(ProducerConfig config)
    {
        _config = config;
    }

    public Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default)
    {
        try
        {
            // A new client is built for each check and disposed at its end, so nothing stays open
            // between checks.
            using var client = new AdminClientBuilder(_config).Build();
            // This call is synchronous and blocks the check for up to five seconds.
            var metadata = client.GetMetadata(TimeSpan.FromSeconds(5));

            return Task.FromResult(metadata.Brokers.Count > 0
                ? HealthCheckResult.Healthy()
                : new HealthCheckResult(context.Registration.FailureStatus, "No Kafka broker answered"));
        }
        catch (Exception ex)
        {
            return Task.FromResult(new HealthCheckResult(context.Registration.FailureStatus, exception: ex));
        }
    }
}
