/*
 * Puts a single cache type in front of the registered distributed cache, whether configuration
 * picks in-process memory or Redis. AddUnifiedCache chooses the backing store from CacheConfig and
 * registers the wrapper once per scope. The wrapper passes every byte-level call through unchanged
 * and adds access-token tracking keyed by the token's signature. The extension helpers read
 * through the cache: on a miss they run a factory, store its result with the options the factory
 * filled in, and return it.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Text.Json;
using System.Threading.Tasks;

using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Caching.StackExchangeRedis;
using Microsoft.Extensions.DependencyInjection;

using System;

namespace OBTARIX.WebCore;

public class UnifiedCacheDecorator : IUnifiedCache
{
    private readonly IDistributedCache _decorated;
    /// <summary>
    /// Each signed token gets its own key, "auth:token:" plus its signature segment. With Redis the
    /// instance prefix goes in front, e.g. "cache:auth:token:&lt;signature&gt;".
    /// </summary>
    internal const string AccessTokenPrefix = "auth:token";

    public UnifiedCacheDecorator( IDistributedCache decorated )
    {
        _decorated = decorated;
    }

	#region Microsoft.Extensions.Caching.Distributed.IDistributedCache

	public byte[] Get( string key )
    {
        return _decorated.Get( key );
    }

    public Task<byte[]> GetAsync( string key, System.Threading.CancellationToken token )
    {
        return _decorated.GetAsync( key, token );
    }

    public void Refresh( string key )
    {
        _decorated.Refresh( key );
    }

    public Task RefreshAsync( string key, System.Threading.CancellationToken token )
    {
        return _decorated.RefreshAsync( key, token );
    }

    public void Remove( string key )
    {
        _decorated.Remove( key );
    }

    public Task RemoveAsync( string key, System.Threading.CancellationToken token )
    {
        return _decorated.RemoveAsync( key, token );
    }

    public void Set( string key, byte[] value, DistributedCacheEntryOptions options )
    {
        _decorated.Set( key, value, options );
    }

    public Task SetAsync( string key, byte[] value, DistributedCacheEntryOptions options, System.Threading.CancellationToken token )
    {
        return _decorated.SetAsync( key, value, options, token );
    }

	#endregion

    /// <summary>
    /// Stores dataId as the value, so a token leads back to its record. Once the entry expires
    /// under cacheEntryOptions, AccessTokenExists returns false for that token.
    /// </summary>
    public void SetAccessToken( JwtSecurityToken accessToken, string dataId, DistributedCacheEntryOptions cacheEntryOptions )
    {
        _decorated.SetString( accessToken.CacheKey(), dataId, cacheEntryOptions );
    }

	/// <summary>
	/// Checks only whether the entry is present. A token whose entry was removed or has expired
	/// reports false, even if the token's own expiry has not passed.
	/// </summary>
	public bool AccessTokenExists( JwtSecurityToken accessToken )
    {
        return this.KeyExists( accessToken.CacheKey() );
    }
}

public static class UnifiedCacheExtensions
{
    public static WebApp AddUnifiedCache( this WebApp app )
    {
        var config = app.Configuration.GetConfig<CacheConfig>();

        // The memory cache lives in one process, so tracked tokens are not shared across server
        // instances and are lost on restart.
        if( config.UseDistributedCache == false )
        {
            app.Services.AddDistributedMemoryCache();
        }
        else
        {
            var instanceName = config.InstanceName.DefaultIfNullOrEmpty( "cache" );
            var connectionString = config.ConnectionString;

            if (string.IsNullOrEmpty( connectionString ) )
            {
                throw new Exception( "Cache:ConnectionString 不能为空字符串" );
            }

            app.Services.AddStackExchangeRedisCache(x =>
            {
                // Makes sure the prefix ends with a colon so it stays separate from keys: "cache"
                // becomes "cache:", and "cache:" is kept as it is.
                x.InstanceName = instanceName.EndsWith(":") ? instanceName : instanceName + ":";
                x.Configuration = connectionString;
            });
        }

        // Resolves IDistributedCache inside each scope, so the wrapper works over either
        // registration above.
        app.Services.AddScoped<IUnifiedCache>(provider =>
        {
            var decorated = provider.GetRequiredService<IDistributedCache>();
            return new UnifiedCacheDecorator(decorated);
        } );

        return app;
    }

    public static string GetOrCreateString(this IUnifiedCache cache, string key, Func<DistributedCacheEntryOptions, string> factory)
    {
        var value = cache.GetString(key);

        // An empty cached string counts as a miss, so a factory that returns "" runs again on
        // every call. The factory may set expiration on options before the value is stored.
        if (string.IsNullOrEmpty(value))
        {
            var options = new DistributedCacheEntryOptions();

            value = factory(options);

            cache.SetString(key, value, options);
        }
        return value;
    }

    public static async Task<string> GetOrCreateStringAsync(this IUnifiedCache cache, string key, Func<DistributedCacheEntryOptions, Task<string>> factory)
    {
        var val = await cache.GetStringAsync(key);

        if (string.IsNullOrEmpty(val))
        {
            var opts = new DistributedCacheEntryOptions();
            val = await factory(opts);
            await cache.SetStringAsync(key, val, opts);
        }

        return val;
    }

    public static T? GetOrCreate<T>(this IUnifiedCache cache, string key, Func<DistributedCacheEntryOptions, T?> factory)
    {
        var value = cache.GetString(key);

        if (string.IsNullOrEmpty(value))
        {
            var options = new DistributedCacheEntryOptions();

            var t = factory(options);

            // A null result serializes to the text "null", which is not empty. It is therefore
            // cached and later comes back as null without calling the factory again.
            value = System.Text.Json.JsonSerializer.Serialize(t);

            cache.SetString(key, value, options);
        }
        // Hits and misses both go through deserialization, so the caller always gets a new object
        // built from JSON, never the factory's own instance.
        return System.Text.Json.JsonSerializer.Deserialize<T>(value);
    }

    public static async Task<T?> GetOrCreateAsync<T>(this IUnifiedCache cache, string key, Func<DistributedCacheEntryOptions, Task<T?>> factory)
    {
        var val = await cache.GetStringAsync(key);

        if (string.IsNullOrEmpty(val))
        {
            var opts = new DistributedCacheEntryOptions();
            var t = await factory(opts);
            val = JsonSerializer.Serialize(t);
            await cache.SetStringAsync(key, val, opts);
        }

        return JsonSerializer.Deserialize<T>(val);
    }

    public static bool KeyExists( this IUnifiedCache cache, string key )
    {
        // Reads the whole value just to test for presence. A stored empty string counts as
        // existing here, unlike in the GetOrCreate helpers.
        return cache.GetString(key) is not null;
    }

    public static async Task<bool> KeyExistsAsync( this IUnifiedCache cache, string key )
    {
        return await cache.GetStringAsync(key) is not null;
    }
}
