/*
 * Reads url, username and password from a configuration section, each with an empty default; only
 * the url decides IsConfigured, so the credentials may stay empty.
 */
namespace Melnoren.Persistences.Elasticsearch.Options;

internal class ElasticsearchOptions
{
    public ElasticsearchOptions(IConfiguration section)
    {
        Url = section.GetString("url", "");
        Username = section.GetString("username", "");
        Password = section.GetString("password", "");
    }

    public string Url { get; set; }

    public string Username { get; set; }

    public string Password { get; set; }

    public bool IsConfigured => !string.IsNullOrEmpty(Url);
}
