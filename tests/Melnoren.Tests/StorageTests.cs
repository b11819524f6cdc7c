/*
 * Tests that the container provides an S3-backed storage provider, and a distributed cache that is
 * Redis when Redis is configured and some other cache when it is not.
 */
using System.Text;
using Amazon.S3;
using Melnoren.Storages.Abstractions;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.StackExchangeRedis;
using Microsoft.Extensions.DependencyInjection;
using StackExchange.Redis;
using Xunit;

namespace Melnoren.Tests;

public class StorageTests
{
    [Fact]
    public async Task Files_upload_download_and_delete_through_the_registered_storage_provider()
    {
        await using var host = Stands.Host(Stands.Settings());
        var storage = host.Services.GetRequiredService<IStorageProvider>();
        // A GUID in the name keeps runs apart.
        var name = $"notes/{Guid.NewGuid():N}.txt";

        // Upload returns the stored name and a URL built from the storage endpoint, the example
        // bucket and the name; after the delete, a download throws AmazonS3Exception.
        var (stored, _, url) = await storage.UploadAsync(name, new MemoryStream(Encoding.UTF8.GetBytes("xin chào")));
        Assert.Equal(name, stored);
        Assert.Equal($"http://127.0.0.1:4568/example/{name}", url);
        Assert.Equal("xin chào", Encoding.UTF8.GetString((await storage.DownloadAsync(name)).ToArray()));

        await storage.DeleteAsync(name);
        await Assert.ThrowsAsync<AmazonS3Exception>(() => storage.DownloadAsync(name));
    }

    [Fact]
    public async Task Distributed_cache_keeps_values_in_redis_when_configured_else_in_memory()
    {
        await using var host = Stands.Host(Stands.Settings());
        var cache = host.Services.GetRequiredService<IDistributedCache>();
        var key = Guid.NewGuid().ToString("N");

        await cache.SetStringAsync(key, "giá trị");
        Assert.IsAssignableFrom<RedisCache>(cache);
        Assert.Equal("giá trị", await cache.GetStringAsync(key));
        using var redis = await ConnectionMultiplexer.ConnectAsync("127.0.0.1:6379");
        // RedisCache keeps the value in the data field of a hash under the key, which is read here
        // straight from Redis.
        Assert.Equal("giá trị", (string?)await redis.GetDatabase().HashGetAsync(key, "data"));

        // A host with no settings falls back to a cache that is not Redis.
        await using var plain = Stands.Host(new());
        Assert.IsNotType<RedisCache>(plain.Services.GetRequiredService<IDistributedCache>());
    }
}
