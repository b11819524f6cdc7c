using Microsoft.Extensions.Configuration;

namespace Melnoren;

/// <summary>
/// Static access to configuration built with UseMelnoren.
/// </summary>
public static class AppSettings
{
    /// <summary>
    /// Built once for the process, on first access from any thread.
    /// </summary>
    static IConfiguration? _configuration;

    static readonly object _lock = new();

    static IConfiguration Configuration
    {
        get
        {
            if (_configuration is not null) return _configuration;

            lock (_lock) _configuration ??= new ConfigurationBuilder().UseMelnoren().Build();
            return _configuration;
        }
    }

    public static string? Get(string key)
    {
        return Configuration[key];
    }

    /// <summary>
    /// Returns default(T) when the key is missing or cannot be converted to T.
    /// </summary>
    public static T? Get<T>(string key)
    {
        return Configuration.GetValue(key, default(T));
    }
}
