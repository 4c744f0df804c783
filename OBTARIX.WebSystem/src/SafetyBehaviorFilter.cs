/*
 * Rejects with status 403 any request to an endpoint that is marked SafetyBehavior, and not
 * NonUseSafetyBehavior, when its signature, timestamp or nonce fails the checks.
 * OnActionExecutionAsync reads the nonce, the timestamp and any extra named parameters through
 * ParameterHelper, from headers or the query as the attribute's Mode says. It hands them to
 * SafetyBehaviorVerify, which checks the timestamp window and recomputes a SHA-1 signature. Only
 * after the signature passes does CheckNonceKeyExists look in the shared IUnifiedCache, so a nonce
 * is recorded only for a correctly signed request, and a second use while it is cached is refused.
 */
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using System.Text.Json;
using System.Text.RegularExpressions;
using OBTARIX.WebCore;
namespace OBTARIX.WebSystem;

/// <summary>
/// 对接口请求数据的追加参数检查，包括参数x-security-nonce、x-security-timestamp、x-security-signature、x-security-extra进行检查，检查失败的请求将返回403状态码
/// <para>应用范例 见 SafetyBehaviorAttribute</para></summary>

[DependencyInjection(AsType = typeof(IActionFilterHook))]

public class SafetyBehaviorFilter : IActionFilterHook
{
    /// <summary>
    /// Holds a comma-separated list of parameter names whose values are added to the signed set.
    /// </summary>
    private const string xSecurityExtra = "x-security-extra";          //额外参数名
    private const string xSecurityTimestamp = "x-security-timestamp"; //时间戳
    private const string xSecurityNonce = "x-security-nonce";         //随机码
    private const string xSecuritySignature = "x-security-signature"; //参数签名
    /// <summary>
    /// Holds comma-separated name:mode pairs, where mode is h or q, telling where each extra
    /// parameter is read from; this list is itself read with the attribute's Mode.
    /// </summary>
    private const string xSecurityExtraMap = "x-security-extra-map";  //额外参数集合

    /// <summary>
    /// Model http参数提取辅助
    /// </summary>

    internal class ParameterHelper
    {
        private readonly HttpRequest request;
        private readonly SafetyBehaviorMode mode;
        public ParameterHelper(HttpRequest request, SafetyBehaviorMode mode)
        {
            this.request = request;
            this.mode = mode;
        }

        /// <summary>
        /// 提取指定 http 参数映射key（Query或者Header）
        /// </summary>
        public string Get(string pkey, SafetyBehaviorMode? behaviorMode = null)
        {
            // An explicit mode overrides the attribute's mode. A missing key gives an empty
            // string, and so does any mode other than Header or Query.
            var bMode = behaviorMode ?? mode;
            return bMode switch
            {
                SafetyBehaviorMode.Header => request.Headers[pkey].ToString(),
                SafetyBehaviorMode.Query => request.Query[pkey].ToString(),
                _ => string.Empty
            };
        }
    }

    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        //判断是否配置了SafetyBehavior特性
        var endpoint = context.HttpContext.GetEndpoint()!;
        var hasSafetyBehavior = endpoint.Metadata.GetMetadata<SafetyBehaviorAttribute>() != null;
        var noSafetyBehavior = endpoint.Metadata.GetMetadata<NonUseSafetyBehaviorAttribute>() != null;
        // Endpoints without SafetyBehavior, or that also carry NonUseSafetyBehavior, go straight
        // on unchecked.
        if (!hasSafetyBehavior || noSafetyBehavior)
        {
            await next();
            return;
        }

        //读取参数
        var behavior = endpoint.Metadata.GetMetadata<SafetyBehaviorAttribute>()!;
        // The attribute's Mode is the default source for every parameter read below.
        var parameterHelper = new ParameterHelper(context.HttpContext.Request, behavior.Mode);
        // 乱码 字符串
        var nonce = parameterHelper.Get(xSecurityNonce);
        // 时间戳
        var timestamp = parameterHelper.Get(xSecurityTimestamp);
        // 待计算的乱码字符串、时间戳
        var args = new List<string>([parameterHelper.Get(xSecurityNonce), parameterHelper.Get(xSecurityTimestamp)]);
 
        //额外参数
        var extraMap = new Dictionary<string, SafetyBehaviorMode>();
        // For the entry "uid:q", group 1 is uid and group 2 is q. An entry with no colon fails to
        // match and is ignored.
        Regex reg = new Regex(@"([\w_-]+?):([hq]?)");
        parameterHelper.Get(xSecurityExtraMap).Split(",", StringSplitOptions.RemoveEmptyEntries).ToList().ForEach(extraKey =>
        {
            Match match = reg.Match(extraKey);
            if (match.Success)
            {
                var key = match.Groups[1].Value;
                // Anything other than q, including an empty mode as in "uid:", means Header.
                var mode = string.Equals(match.Groups[2].Value, "q") ? SafetyBehaviorMode.Query : SafetyBehaviorMode.Header;
                // Add throws if the map names the same key twice.
                extraMap.Add(key, mode);
            }
        });
        // The order of names here does not matter, because the values are sorted before hashing.
        foreach (var key in parameterHelper.Get(xSecurityExtra).Split(",", StringSplitOptions.RemoveEmptyEntries))
        {
            if (extraMap.TryGetValue(key, out var extraMode))
            {
                args.Add(parameterHelper.Get(key, extraMode));
            }
            else
            {
                // Names that are not in the map are read with the attribute's Mode.
                args.Add(parameterHelper.Get(key));
            }
        }

        //Replay Attack, 使用奇异的前缀做Nonce Key，与应用业务Key隔离
        var nonceKey = $"SafetyBehavior:Nonce:{nonce}";

        //验证参数签名
        if (!SafetyBehaviorVerify(parameterHelper.Get(xSecuritySignature), timestamp, args.ToArray()))
        {
            // The signature is checked before the nonce, so a badly signed request never writes a
            // nonce into the cache.
            context.HttpContext.Response.Headers["SafetyBehavior"] = "invalid";
            // Setting Result without calling next stops the action and any later filters from
            // running.
            context.Result = new StatusCodeResult(StatusCodes.Status403Forbidden);
            return;
        }

        //判断随机码缓存中是否已经存在，存在则不执行下一个过滤器
        if (CheckNonceKeyExists(context, nonceKey))
        {
            // A nonce that is still in the cache is refused with the same header and status.
            context.HttpContext.Response.Headers["SafetyBehavior"] = "invalid";
            context.Result = new StatusCodeResult(StatusCodes.Status403Forbidden);
            return;
        }
        await next();
    }

    /// <summary>
    /// Returns false when the timestamp is not an integer count of Unix milliseconds, or when it is
    /// more than 60 seconds from now in either direction. Otherwise it sorts the values ordinally,
    /// joins them with no separator, hashes the result with SHA-1 and compares the
    /// ToHexString(true) text with the signature using case-sensitive ordinal equality. For
    /// example, values "b1", "42" and "a" sort to "42", "a", "b1" and hash "42ab1".
    /// </summary>
    private bool SafetyBehaviorVerify(string signature, string timestamp, params string[] values)
    {
        //判断60秒
        if (long.TryParse(timestamp, out var timestampValue))
        {
            var dt = DateTimeOffset.FromUnixTimeMilliseconds(timestampValue).UtcDateTime;
            // A timestamp 61 seconds old or 61 seconds ahead fails; a difference of exactly 60
            // seconds passes.
            if (Math.Abs(dt.Subtract(DateTime.UtcNow).TotalSeconds) > 60)
            {
                return false;
            }
        }
        else
        {
            return false;
        }

        //计算签名
        //升序之后串联
        Array.Sort(values, StringComparer.Ordinal);
        //签名算法
        var checkSignature = SHA1.HashData(string.Join("", values).GetBytes()).ToHexString(true);
        return signature.Equals(checkSignature);
    }

    /// <summary>
    /// Returns true when the nonce key is already cached. Otherwise it stores the key with an empty
    /// value and a 60 second absolute expiry, the same length as the timestamp window, and returns
    /// false.
    /// </summary>
    private bool CheckNonceKeyExists(ActionExecutingContext context, string nonceKey)
    {
        var cacheService = context.HttpContext.RequestServices.GetService<IUnifiedCache>();
        if (cacheService.KeyExists(nonceKey))
        {
            return true;
        }

        //放入缓存并设置60秒过期
        cacheService.SetString(nonceKey, "", new DistributedCacheEntryOptions { AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(60) });
        return false;
    }
}
