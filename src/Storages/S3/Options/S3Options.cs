/*
 * Reads the storage url, access key, secret and bucket from a configuration section, each
 * defaulting to an empty string.
 */
namespace Melnoren.Storages.S3.Options;

/// <summary>
/// Reads the "s3" section; only the url is required.
/// </summary>
internal class S3Options
{
    public S3Options(IConfiguration section)
    {
        Url = section.GetString("url", "");
        Access = section.GetString("access", "");
        Secret = section.GetString("secret", "");
        Bucket = section.GetString("bucket", "");
    }

    public string Url { get; set; }

    public string Access { get; set; }

    public string Secret { get; set; }

    public string Bucket { get; set; }

    /// <summary>
    /// Only Url decides this, so an empty Access, Secret or Bucket still counts as configured.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrEmpty(Url);
}
