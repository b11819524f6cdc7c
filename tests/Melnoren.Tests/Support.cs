/*
 * Supports integration tests against services on local loopback ports. Stands builds configuration
 * for those endpoints, reading the Kafka address from a file under the solution root, and can
 * build an in-process host from it. ExampleProcess runs the example service as a child dotnet
 * process, polls its health endpoint until it answers, and queues its console output so tests can
 * parse JSON log lines and wait for matching ones. ExampleFixture shares one process on port 5080
 * across the "example" collection, and the assembly runs tests one at a time.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Melnoren.Tests;

/// <summary>
/// Where the stand-ins started by stubs/start.sh listen, as configuration for an in-process host.
/// </summary>
public static class Stands
{
    public static string Root
    {
        get
        {
            // Walks up from the test output folder to the first folder holding Melnoren.slnx; with
            // none, Parent reaches null and the next check throws.
            var directory = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(directory!.FullName, "Melnoren.slnx"))) directory = directory.Parent;
            return directory.FullName;
        }
    }

    /// <summary>
    /// Read on each access, trimmed so a trailing newline stays out of the address.
    /// </summary>
    public static string KafkaUrl => File.ReadAllText(Path.Combine(Root, "stubs", ".kafka-url")).Trim();

    public static Dictionary<string, string?> Settings() => new()
    {
        ["mongo:connection_string"] = "mongodb://127.0.0.1:27017",
        ["mongo:database"] = "tests",
        ["redis:url"] = "127.0.0.1:6379",
        ["rabbit:url"] = "127.0.0.1",
        ["rabbit:username"] = "guest",
        ["rabbit:password"] = "guest",
        ["kafka:url"] = KafkaUrl,
        ["kafka:protocol"] = "Plaintext",
        ["s3:url"] = "http://127.0.0.1:4568",
        ["s3:access"] = "S3RVER",
        ["s3:secret"] = "S3RVER",
        ["s3:bucket"] = "example",
        ["http:category:url"] = "http://127.0.0.1:5080",
        ["http:product:url"] = "http://127.0.0.1:5080",
    };

    /// <summary>
    /// A host of a user's shape: the builder, the settings, ConfigureMelnoren.
    /// </summary>
    public static WebApplication Host(Dictionary<string, string?> settings)
    {
        var builder = WebApplication.CreateBuilder();
        // Drops the builder's default sources, such as appsettings files and environment
        // variables, so only the given settings apply.
        builder.Configuration.Sources.Clear();
        builder.Configuration.AddInMemoryCollection(settings);
        builder.ConfigureMelnoren();
        return builder.Build();
    }
}

/// <summary>
/// The example service started as a process, its console lines kept.
/// </summary>
public sealed class ExampleProcess : IDisposable
{
    private readonly Process _process;
    private readonly ConcurrentQueue<string> _lines = new();

    public ExampleProcess(int port, params (string Key, string Value)[] settings)
    {
        var info = new ProcessStartInfo("dotnet", $"Melnoren.Example.dll --urls http://127.0.0.1:{port}")
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // The double underscore maps to the kafka:url key; caller settings are applied afterwards
        // and can override it.
        info.Environment["kafka__url"] = Stands.KafkaUrl;
        foreach (var (key, value) in settings) info.Environment[key] = value;

        _process = Process.Start(info)!;
        _process.OutputDataReceived += (_, e) => { if (e.Data is not null) _lines.Enqueue(e.Data); };
        // Error output is read but discarded, so the child never blocks on a full pipe.
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        Client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/"), Timeout = TimeSpan.FromSeconds(60) };
        // Up to 120 attempts 500 ms apart; refused connections surface from .Result as
        // AggregateException and are retried, an exited process stops early, and the thrown
        // message carries the captured output.
        for (var i = 0; i < 120; i++)
        {
            try
            {
                if (Client.GetAsync("health/ping").Result.IsSuccessStatusCode) return;
            }
            catch (AggregateException) { }
            if (_process.HasExited) break;
            Thread.Sleep(500);
        }
        throw new InvalidOperationException("The example did not start:\n" + string.Join("\n", _lines));
    }

    public HttpClient Client { get; }

    public IEnumerable<string> Lines => _lines;

    /// <summary>
    /// Only lines starting with '{' are parsed, afresh on every call, over a snapshot of the queue.
    /// </summary>
    public IEnumerable<JObject> Logs => _lines.Where(x => x.StartsWith('{')).Select(JObject.Parse);

    /// <summary>
    /// Waits until at least count log lines match, and returns them.
    /// </summary>
    public async Task<List<JObject>> WaitForLogs(Func<JObject, bool> match, int count = 1)
    {
        // 100 polls of 200 ms give about 20 seconds; on timeout the result may hold fewer than
        // count entries.
        for (var i = 0; i < 100; i++)
        {
            var found = Logs.Where(match).ToList();
            if (found.Count >= count) return found;
            await Task.Delay(200);
        }
        return Logs.Where(match).ToList();
    }

    public async Task<JToken> PostAsync(string path, object? body = null)
    {
        // A string body is sent as it is; null is sent as an empty JSON object.
        var content = new StringContent(body is string text ? text : Newtonsoft.Json.JsonConvert.SerializeObject(body ?? new { }), System.Text.Encoding.UTF8, "application/json");
        var response = await Client.PostAsync(path, content);
        var answer = await response.Content.ReadAsStringAsync();
        // An empty answer gives a null body; a non-JSON answer makes JToken.Parse throw.
        return new JObject { ["status"] = (int)response.StatusCode, ["body"] = string.IsNullOrEmpty(answer) ? null : JToken.Parse(answer) };
    }

    /// <summary>
    /// Stops the example as a service is stopped, so its Kafka consumer leaves its group.
    /// </summary>
    public void Dispose()
    {
        // SIGTERM lets the host shut down in order; after 15 seconds the whole process tree is
        // killed.
        Process.Start("kill", $"-TERM {_process.Id}")!.WaitForExit();
        if (!_process.WaitForExit(15000)) _process.Kill(true);
    }
}

/// <summary>
/// Category returns null when message is not an object or has no category.
/// </summary>
public static class LogLines
{
    /// <summary>
    /// The category a tracing line carries in its message object, if any.
    /// </summary>
    public static string? Category(this JObject line) => (line["message"] as JObject)?["category"]?.Value<string>();
}

public sealed class ExampleFixture : IDisposable
{
    /// <summary>
    /// Started when the fixture is built, on 5080, the port Settings gives the category and product
    /// HTTP URLs.
    /// </summary>
    public ExampleProcess Example { get; } = new(5080);

    public void Dispose() => Example.Dispose();
}

[CollectionDefinition("example")]
public class ExampleCollection : ICollectionFixture<ExampleFixture>
{
}
