/*
 * Reports Elasticsearch health from a single ping. An HTTP 200 answer is healthy. Any other
 * status, or any thrown exception, yields the registration's failure status, with the exception
 * attached when there is one.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Nest;

namespace Melnoren.Persistences.Elasticsearch.Healths;

internal class ElasticsearchHealthCheck : IHealthCheck
{
    private readonly IElasticClient _client;

    public ElasticsearchHealthCheck(IElasticClient client)
    {
        _client = client;
    }

    public async Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default)
    {
        try
        {
            // The null is cast to pick the overload that takes a descriptor selector, so a plain
            // ping is sent.
            var response = await _client.PingAsync((Func<PingDescriptor, IPingRequest>?)null, cancellationToken);
            if (response.ApiCall.HttpStatusCode == 200)
            {
                return HealthCheckResult.Healthy();
            }

            return new HealthCheckResult(context.Registration.FailureStatus);
        }
        catch (Exception ex)
        {
            return new HealthCheckResult(context.Registration.FailureStatus, exception: ex);
        }
    }
}
