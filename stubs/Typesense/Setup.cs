// Stand-in for the Typesense package, which the NuGet registry here does not serve. It holds only
// what Melnoren calls: the client registration, which puts the configured Config into the services.
using Microsoft.Extensions.DependencyInjection;

namespace Typesense.Setup;

public class Node
{
    public string Host { get; set; } = string.Empty;
    public string Port { get; set; } = string.Empty;
    public string Protocol { get; set; } = string.Empty;
}

public class Config
{
    public string ApiKey { get; set; } = string.Empty;
    public List<Node> Nodes { get; set; } = new();
}

public static class TypesenseExtension
{
    public static IServiceCollection AddTypesenseClient(this IServiceCollection services, Action<Config> configure)
    {
        var config = new Config();
        configure(config);
        return services.AddSingleton(config);
    }
}
