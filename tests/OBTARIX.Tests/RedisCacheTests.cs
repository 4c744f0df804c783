/*
 * Runs redis-server on a free local port and builds a second host whose cache uses it. It then
 * checks that a login's token is stored in redis and stops working once redis is flushed. The
 * server process is killed in a finally block whatever the outcome.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using StackExchange.Redis;

namespace OBTARIX.Tests;

[Collection("host")]
public class RedisCacheTests
{
    [Fact]
    public async Task With_UseDistributedCache_the_cache_and_its_tokens_live_in_redis()
    {
        // Binding to port 0 lets the OS pick a free port, and the listener is stopped straight
        // after so that redis can take it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // Saving and the append-only file are turned off, so the server keeps nothing on disk.
        using var redis = Process.Start(new ProcessStartInfo("redis-server", $"--port {port} --bind 127.0.0.1 --save \"\" --appendonly no") { RedirectStandardOutput = true })!;
        try
        {
            var endpoint = $"127.0.0.1:{port}";
            // redis-server needs a moment to start listening, so the connection is retried.
            // allowAdmin is needed for the flush below.
            using var server = await WaitFor(() => ConnectionMultiplexer.ConnectAsync(endpoint + ",allowAdmin=true"));
            using var host = new HostFixture(new() { ["Cache__UseDistributedCache"] = "true", ["Cache__ConnectionString"] = endpoint });
            await host.InitializeAsync();

            var api = await host.Login();
            await api.Post("/api/SysAuth/Heartbeat");
            // Keys under cache:auth:token: show that the token was cached in redis.
            Assert.Contains(server.GetServer(endpoint).Keys(pattern: "cache:auth:token:*"), _ => true);

            await server.GetServer(endpoint).FlushAllDatabasesAsync();
            // Flushing removes the token's entry, so the same token is refused.
            await api.Fails(HttpMethod.Post, "/api/SysAuth/Heartbeat", new { }, HttpStatusCode.Unauthorized);
        }
        finally
        {
            redis.Kill();
        }
    }

    /// <summary>
    /// Retries connect after each RedisConnectionException, pausing 100 ms between tries. On the
    /// 51st failure the filter no longer matches, and the exception reaches the test.
    /// </summary>
    private static async Task<T> WaitFor<T>(Func<Task<T>> connect)
    {
        for (var i = 0; ; i++)
        {
            try { return await connect(); }
            catch (RedisConnectionException) when (i < 50) { await Task.Delay(100); }
        }
    }
}
