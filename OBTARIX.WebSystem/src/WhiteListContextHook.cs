/*
 * Keeps a set of whitelisted request paths, built from configuration and from enabled SysWhiteList
 * rows, and lets a matching request skip JWT bearer authentication. As a singleton that handles
 * each message received event, OnMessageReceivedAsync does nothing until the database is marked
 * initialized. It then builds the set once on first use and, on an exact path match, swaps in a
 * copy of the endpoint with AllowAnonymous added. Reset rebuilds the set on demand through
 * Initialize.
 */
using System.Collections.Concurrent;
using OBTARIX.WebSystem.Config;
using OBTARIX.WebCore;
using OBTARIX.WebSystem.Attributes;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
namespace OBTARIX.WebSystem;

/// <summary>
/// 白名单服务
/// </summary>
[DependencyInjection(AsType = typeof(IMessageReceivedContextHook), Lifetime = ServiceLifetime.Singleton)]
public class WhiteListContextHook : IMessageReceivedContextHook
{

    private bool _initialized = false;
    private ISqlSugarClient Db;
    private IConfiguration Configuration { get; }
    private IAppInitializationState InitializationState { get; }
    private ILogger<WhiteListContextHook> Logger { get; }

    /// <summary>
    /// Keys are compared ignoring case, so /Api/X and /api/x match the same entry; the bool values
    /// are never read.
    /// </summary>
    private ConcurrentDictionary<string, bool> WhiteList = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
    public WhiteListContextHook(
        IConfiguration configuration,
        ISqlSugarClient db,
        IAppInitializationState initializationState,
        ILogger<WhiteListContextHook> logger)
    {
        Configuration = configuration;
        Db = db;
        InitializationState = initializationState;
        Logger = logger;
        Configuration.GetConfig<WhiteListConfig>();
    }

    /// <summary>
    /// 更新白名单
    /// </summary>
    /// <returns></returns>
    public async Task<bool> Reset() => await Initialize();

    public bool Contains(string path)
    {
        return WhiteList.ContainsKey(path);
    }

    /// <summary>
    /// 初始化白名单
    /// </summary>
    /// <returns></returns>
    public async Task<bool> Initialize()
    {
        Logger.LogInformation("初始化白名单列表");
        // Clearing first drops paths that were removed from configuration or the database; until
        // the refill ends, lookups see only part of the set.
        WhiteList.Clear();
        var config = Configuration.GetConfig<WhiteListConfig>();
        config.Enabled.IfElse(() =>
        {
            foreach (var path in config.List)
            {
                WhiteList[path] = true;
            }
        });
        // Only rows with Status true are added. They are added after the configured paths, and a
        // duplicate path just overwrites its entry.
        var features = await Db.Queryable<SysWhiteList>().Where(o => o.Status).Select(o => o.Path).ToListAsync();
        foreach (var path in features)
        {
            WhiteList[path] = true;
        }

        return true;
    }

    public async Task OnMessageReceivedAsync(MessageReceivedContext context)
    {
        if (!InitializationState.IsDatabaseInitialized)
        {
            return;
        }

        if (!_initialized)
        {
            // The flag is set before Initialize is awaited, so later messages skip the build;
            // after this only Reset refreshes the list.
            _initialized = true;
            await Initialize();
        }

        // The comparison is on the exact path only, with no prefix or pattern matching, and Path
        // does not include the query string.
        if (Contains(context.Request.Path))
        {
            // 保留原始端点元数据，仅追加匿名访问标记，避免破坏防重放/参数校验特性
            if (context.HttpContext.GetEndpoint() is RouteEndpoint endpoint)
            {
                var metadata = endpoint.Metadata
                    .Append(new AllowAnonymousAttribute())
                    .ToArray();

                // The replacement is a plain Endpoint rather than a RouteEndpoint, built from the
                // same request delegate and display name.
                context.HttpContext.SetEndpoint(new Endpoint(
                    endpoint.RequestDelegate,
                    new EndpointMetadataCollection(metadata),
                    endpoint.DisplayName
                ));
            }
            // NoResult ends bearer authentication for this request with neither success nor
            // failure, so no token is validated and the request goes on unauthenticated.
            context.NoResult();
        }
    }
}
