/*
 * Adds extension methods on IConfiguration and its builder: UseMelnoren adds the standard source
 * chain, and each typed getter reads one key and returns the supplied default when that key is
 * absent.
 */
using System.Threading.Channels;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.FileProviders;

namespace Melnoren;

public static class ConfigurationExtensions
{
    public static IConfigurationBuilder UseMelnoren(this IConfigurationBuilder builder)
    {
        return ConfigurationHelpers.UseMelnoren(builder);
    }

    /// <summary>
    /// A missing key yields defaultValue, which is an empty string unless the caller passes
    /// another, so the result is non-null whenever defaultValue is.
    /// </summary>
    public static string GetString(this IConfiguration configuration, string key, string defaultValue = "")
    {
        return configuration.GetValue(key, defaultValue) ?? defaultValue;
    }

    public static bool GetBoolean(this IConfiguration configuration, string key, bool defaultValue = false)
    {
        return configuration.GetValue(key, defaultValue);
    }

    public static int GetInt32(this IConfiguration configuration, string key, int defaultValue = 0)
    {
        return configuration.GetValue(key, defaultValue);
    }

    public static long GetInt64(this IConfiguration configuration, string key, long defaultValue = 0)
    {
        return configuration.GetValue(key, defaultValue);
    }

    public static float GetSingle(this IConfiguration configuration, string key, float defaultValue = 0)
    {
        return configuration.GetValue(key, defaultValue);
    }

    public static double GetDouble(this IConfiguration configuration, string key, double defaultValue = 0)
    {
        return configuration.GetValue(key, defaultValue);
    }
}
