using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using MongoDB.Driver;

namespace Melnoren.Services.Mongo.Healths;

/// <inheritdoc />
/// <summary>
/// Mongo health provider
/// </summary>
internal class MongoHealthCheck(IMongoDatabase database) : IHealthCheck
{
    /// <summary>
    /// Reports health by asking the database to list its collections.
    /// </summary>
    private readonly IMongoDatabase _database = database;

    /// <inheritdoc />
    public async Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default)
    {
        // Any exception, including cancellation, is reported as the registration's failure status
        // rather than thrown.
        try
        {
            using var cursor = await _database.ListCollectionNamesAsync(null, cancellationToken);
            // A database with no collections yet answers with an empty cursor and is healthy too.
            await cursor.FirstOrDefaultAsync(cancellationToken);
            return HealthCheckResult.Healthy();
        }
        catch (System.Exception e)
        {
            return new HealthCheckResult(context.Registration.FailureStatus, exception: e );
        }
    }
}
