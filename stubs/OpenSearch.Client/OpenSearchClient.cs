// Stand-in for the OpenSearch.Client package, which the NuGet registry here does not serve. It holds
// only the members Melnoren calls: a ping that sends a real HTTP HEAD to the node's url with the
// configured basic credentials and reports the status it got back.
using System.Net.Http.Headers;
using System.Text;

namespace OpenSearch.Client;

public interface IPingRequest
{
}

public class PingDescriptor : IPingRequest
{
}

public class ApiCallDetails
{
    /// <summary>
    /// Null when the node could not be reached.
    /// </summary>
    public int? HttpStatusCode { get; init; }
}

public class PingResponse
{
    public ApiCallDetails ApiCall { get; init; } = new();
}

public class ConnectionSettings(Uri uri)
{
    public Uri Uri { get; } = uri;
    public string? Username { get; private set; }
    public string? Password { get; private set; }

    public ConnectionSettings BasicAuthentication(string username, string password)
    {
        Username = username;
        Password = password;
        return this;
    }
}

public interface IOpenSearchClient
{
    Task<PingResponse> PingAsync(Func<PingDescriptor, IPingRequest>? selector = null, CancellationToken ct = default);
}

public class OpenSearchClient(ConnectionSettings settings) : IOpenSearchClient
{
    private static readonly HttpClient Http = new();

    public async Task<PingResponse> PingAsync(Func<PingDescriptor, IPingRequest>? selector = null, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Head, settings.Uri);
        if (!string.IsNullOrEmpty(settings.Username))
        {
            var token = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{settings.Username}:{settings.Password}"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", token);
        }

        try
        {
            using var response = await Http.SendAsync(request, ct);
            return new PingResponse { ApiCall = new ApiCallDetails { HttpStatusCode = (int)response.StatusCode } };
        }
        catch (HttpRequestException)
        {
            return new PingResponse();
        }
    }
}
