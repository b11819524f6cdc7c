/*
 * Reports OpenSearch health from one ping. Only an HTTP 200 answer counts as healthy. Another
 * status or a caught exception returns the registration's failure status, with the exception when
 * one is present.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;
using OpenSearch.Client;

namespace Melnoren.Persistences.OpenSearch.Healths;

internal class OpenSearchHealthCheck : IHealthCheck
{
    private readonly IOpenSearchClient _client;

    public OpenSearchHealthCheck(IOpenSearchClient client)
    {
        _client = client;
    }

    public async Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default)
    {
        try
        {
            // Casting null selects the selector overload, so the ping carries no extra settings.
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
