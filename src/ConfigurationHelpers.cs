/*
 * Points a configuration builder at the entry assembly's directory and layers appsettings.json,
 * then hosting.json, then environment variables, so each later source overrides keys set by the
 * earlier ones.
 */
using Microsoft.Extensions.Configuration;

namespace Melnoren;

/// <summary>
/// Sets up the standard source chain for every configuration built through UseMelnoren.
/// </summary>
internal static class ConfigurationHelpers
{
    const string JSON_PATH = "appsettings.json";
    const string HOSTING_PATH = "hosting.json";

    static string EntryLocation
    {
        get
        {
            var file = new System.IO.FileInfo(System.Reflection.Assembly.GetEntryAssembly()!.Location);
            return file.DirectoryName ?? string.Empty;
        }
    }

    internal static IConfigurationBuilder UseMelnoren(IConfigurationBuilder builder)
    {
        // Both JSON files are optional and reload when they change.
        return builder.SetBasePath(EntryLocation).AddJsonFile(JSON_PATH, true, true)
            .AddJsonFile(HOSTING_PATH, true, true).AddEnvironmentVariables();
    }
}
