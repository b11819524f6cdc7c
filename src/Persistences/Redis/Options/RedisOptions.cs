/*
 * Reads only the url; a missing key leaves it null, which IsConfigured treats as unconfigured.
 */
namespace Melnoren.Persistences.Redis.Options;

internal class RedisOptions
{
    public RedisOptions(IConfigurationSection section)
    {
        Url = section.GetValue<string>("url")!;
    }

    public string Url { get; set; }

    public bool IsConfigured => !string.IsNullOrEmpty(Url);
}
