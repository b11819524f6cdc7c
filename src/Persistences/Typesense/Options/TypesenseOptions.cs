/*
 * Reads the Typesense host, port, protocol and secret, where port defaults to "8108" and protocol
 * to "http". IsConfigured requires both a host and a secret, so a host alone is not enough.
 */
namespace Melnoren.Persistences.Typesense.Options;

internal class TypesenseOptions
{
    public TypesenseOptions(IConfiguration section)
    {
        Host = section.GetString("host", "");
        Port = section.GetString("port", "8108");
        Protocol = section.GetString("protocol", "http");
        Secret = section.GetString("secret", "");
    }

    public string Host { get; set; }

    public string Port { get; set; }

    public string Protocol { get; set; }

    public string Secret { get; set; }

    public bool IsConfigured => !string.IsNullOrEmpty(Host) && !string.IsNullOrEmpty(Secret);
}
