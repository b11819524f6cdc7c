/*
 * Client settings read once from the client's configuration child. A missing or empty url makes
 * IsConfigured false, and that client is skipped.
 */
namespace Melnoren.Https.Options;

internal class HttpOptions(IConfigurationSection section)
{
   private readonly IConfigurationSection _section = section;

   public string Url { get; set; } = section.GetValue<string>("url")!;
   public string Health { get; set; } = section.GetValue<string>("health")!;

   public bool IsConfigured => !string.IsNullOrEmpty(Url);

   public IConfigurationSection GetSection() => _section;
}
