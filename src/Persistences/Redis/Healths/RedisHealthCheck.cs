/*
 * Checks Redis by opening its own connection on each run, disposed when the check ends, instead of
 * using the shared one. Every configured endpoint is visited. A non-cluster server is pinged both
 * through the default database and directly. A cluster node must report cluster_state:ok in
 * CLUSTER INFO. The first failing node ends the check with the failure status and a message naming
 * its endpoint. A thrown exception, such as a failed connect, returns that status with the
 * exception attached.
 */
using Melnoren.Persistences.Redis.Options;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using StackExchange.Redis;

namespace Melnoren.Persistences.Redis.Healths;

internal class RedisHealthCheck : IHealthCheck
{
    private readonly RedisOptions _options;

    public RedisHealthCheck(RedisOptions options)
    {
        _options = options;
    }

    public async Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default)
    {
        try
        {
            using var connection = await ConnectionMultiplexer.ConnectAsync(_options.Url);
            // Passing true limits the loop to endpoints taken from the url, leaving out ones
            // discovered later.
            foreach (var endpoint in connection.GetEndPoints(true))
            {
                var server = connection.GetServer(endpoint);
                if (server.ServerType is not ServerType.Cluster)
                {
                    await connection.GetDatabase().PingAsync();
                    await server.PingAsync();
                }
                else
                {
                    var result = await server.ExecuteAsync("CLUSTER", "INFO");
                    if (result != null && !result.IsNull)
                    {
                        if (!result.ToString().Contains("cluster_state:ok"))
                        {
                            return new HealthCheckResult(context.Registration.FailureStatus, $"INFO CLUSTER is not on OK state for endpoint {endpoint}", null);
                        }
                    }
                    else
                    {
                        return new HealthCheckResult(context.Registration.FailureStatus, $"INFO CLUSTER is null or can't be read for endpoint {endpoint}", null);
                    }
                }
            }

            return HealthCheckResult.Healthy();
        }
        catch (Exception ex)
        {
            return new HealthCheckResult(context.Registration.FailureStatus, exception: ex);
        }
    }
}
