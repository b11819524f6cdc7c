/*
 * Checks RabbitMQ by opening a connection from the injected factory and closing it again at once.
 * An open connection is healthy; a closed one, or any exception, yields the registration's failure
 * status, with the exception attached.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;
using RabbitMQ.Client;

namespace Melnoren.Messages.Rabbit.Healths;

/// <summary>
/// Healthy when a connection to the broker opens.
/// </summary>
internal class RabbitHealthCheck : IHealthCheck
{
    private readonly IConnectionFactory _factory;

    public RabbitHealthCheck(IConnectionFactory factory)
    {
        _factory = factory;
    }

    public Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default)
    {
        try
        {
            // The using disposes the connection after the check, so every check costs a full
            // connect and close.
            using var connection = _factory.CreateConnection();

            return Task.FromResult(connection.IsOpen
                ? HealthCheckResult.Healthy()
                : new HealthCheckResult(context.Registration.FailureStatus, "RabbitMQ connection is closed"));
        }
        catch (Exception ex)
        {
            return Task.FromResult(new HealthCheckResult(context.Registration.FailureStatus, exception: ex));
        }
    }
}
