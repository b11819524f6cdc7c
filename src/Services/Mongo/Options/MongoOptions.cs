/*
 * Reads the Mongo connection string and database name from a configuration section at
 * construction, passing each lookup through Or with a local fallback literal.
 */
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;

namespace Melnoren.Services.Mongo.Options;

internal class MongoOptions(IConfiguration section)
{
    [ConfigurationKeyName("connection_string")]
    internal string ConnectionString { get; set; } = section.GetValue<string>("connection_string").Or(@"mongodb://127.0.0.1:27017");

    [ConfigurationKeyName("database")]
    internal string Database { get; set; } = section.GetValue<string>("database").Or(@"master");
}
