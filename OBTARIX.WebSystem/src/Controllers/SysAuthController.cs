/*
 * Issues and revokes login tokens and serves captcha images. The captcha endpoints store a random
 * four-character code under the caller's uniqueId, and Login verifies it whenever the SysCaptcha
 * setting is on. Login then checks the salted password, merges the role data scopes, and adds
 * organisation and custom-permission claims. InternalLogin signs a JWT and caches the user ID
 * under a key derived from the token, with absolute or sliding expiry. Logout derives the same key
 * from the bearer header and removes that cache entry.
 */
using OBTARIX.WebCore;
using OBTARIX.WebSystem.Entitys;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace OBTARIX.WebSystem.Controllers;

/// <summary>
/// 授权/鉴权
/// </summary>
[ApiExplorerSettings(GroupName = OpenApiGroup.Sys)]
[Authorize]
public class SysAuthController : GeneralController
{
    private Lazy<ILogger<SysAuthController>> logger;
    private Lazy<ISixLaborsCaptcha> captcha;

    /// <summary>
    /// Services are wrapped in Lazy, so each is resolved only on first use; Heartbeat never
    /// resolves the captcha generator.
    /// </summary>
    public SysAuthController()
    {
        logger = this.GetRequiredLazyService<ILogger<SysAuthController>>();
        captcha = this.GetRequiredLazyService<ISixLaborsCaptcha>();
    }

    /// <summary>
    /// 心跳
    /// </summary>
    /// <returns></returns>
    [HttpPost]
    public void Heartbeat()
    {
        // Only logs; the class-level Authorize attribute means reaching this method already
        // requires an authenticated caller.
        logger.Value.LogInformation("Heartbeat>>>");
    }

    /// <summary>
    /// 是否开启了验证码功能
    /// </summary>
    /// <returns></returns>
    [HttpGet]
    [AllowAnonymous]
    public async Task<bool> CaptchaEnabled()
    {
        return (await this.GetConfigAsync(CachePrefix.SysCaptcha, true)).ToSafeBool();
    }

    /// <summary>
    /// 获取验证码
    /// </summary>
    /// <param name="uniqueId"></param>
    /// <returns></returns>
    [HttpGet]
    [AllowAnonymous]
    public async Task<FileContentResult> Captcha([FromQuery] string uniqueId = "")
    {
        var rs = Extensions.RandomString(4);
        var img = captcha.Value.Generate(rs, out var contentType);
        // The code is stored under uniqueId, and the same uniqueId must be sent with the typed
        // answer to Login for verification.
        await this.CreateSecurityCode(uniqueId, rs);
        return File(img, contentType);
    }

    /// <summary>
    /// 获取验证码(base64返回)
    /// </summary>
    /// <param name="uniqueId"></param>
    /// <returns></returns>
    [HttpGet]
    [AllowAnonymous]
    public async Task<string> CaptchaBase64([FromQuery] string uniqueId = "")
    {
        var rs = Extensions.RandomString(4);
        // Same flow as Captcha but returns the image as a base64 string instead of a file
        // response.
        var img = captcha.Value.GenerateBase64(rs, true);
        await this.CreateSecurityCode(uniqueId, rs);
        return img;
    }

    #region helper

    /// <summary>
    /// 树转一一维数组(广度优先)
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="root"></param>
    /// <returns></returns>
    private static T[] TreeToArrayBFS<T>(T? root) where T : class, ITree<T>, new()
    {
        // Walks breadth first: a root A with children B and C, where B has child D, yields A, B,
        // C, D; a null root gives an empty array.
        if (root is null)
        {
            return Array.Empty<T>();
        }
        // 使用 List 作为返回结果存储
        List<T> result = new();
        Queue<T> queue = new Queue<T>();
        queue.Enqueue(root);
        while (queue.Count > 0)
        {
            T currentNode = queue.Dequeue();
            result.Add(currentNode);

            // A null Children list marks a leaf.
            if (currentNode.Children is not null)
            {
                foreach (var child in currentNode.Children)
                {
                    queue.Enqueue(child);
                }
            }
        }
        return result.ToArray();
    }
    #endregion

    #region api
    /// <summary>
    /// 登录
    /// </summary>
    /// <param name="model"></param>
    /// <returns></returns>
    /// <exception cref="Exception"></exception>
    [HttpPost]
    [AllowAnonymous]
    public async Task<string> Login(UserLoginByPhone model)
    {
        // Read through the cache, as in CaptchaEnabled, so both endpoints agree on whether a code
        // is required.
        var enableCaptcha = (await this.GetConfigAsync(CachePrefix.SysCaptcha, true)).ToSafeBool();

        if (enableCaptcha)
        {
            if (string.IsNullOrEmpty(model.UniqueId) || string.IsNullOrEmpty(model.SecurityCode))
            {
                throw new Exception("请输入验证码");
            }

            // 验证验证码是否正确
            var verify = await this.VerifySecurityCode(model.UniqueId, model.SecurityCode);
            if (!verify)
            {
                throw new Exception("验证码无效或已过期");
            }
        }

        var entity = await Db.Queryable<SysIdentity>()
                .Includes(t => t.User)
                .Includes(t => t.User.SysOrg)
                .Includes(t => t.User.SysRoles)
                .FirstAsync(o => o.Identifier == model.Account);
        // An unknown account and a wrong password raise the same message, so the response does not
        // reveal which check failed.
        entity.ThrowIfNull("账号或密码输入错误");
        entity!.User.Status.ThrowIfFalse("账户已停用");
        // The submitted password is salted with the stored per-identity salt and compared with the
        // stored credential.
        if (entity.Credential != model.Password.Salt(entity.Salt))
            throw new Exception("账号或密码输入错误");

        // 额外的载体
        List<Claim> otherClaims = new List<Claim>();

        // 可访问的数据范围，取所有角色权限的「并集」
        var finalDataScope = DataScopeEnum.Self;
        // DataScope flags are combined with bitwise OR starting from Self, so the result holds
        // every flag granted by any role.
        entity.User.SysRoles?.ForEach(role => finalDataScope |= role.DataScope);

        // 自定义权限
        // - 选择本部门和下级时，需要将下属的部门写入载体中
        if (entity.User.OrgId is not null && entity.User.OrgId != 0 && finalDataScope.HasFlag(DataScopeEnum.DeptChild))
        {
            // Loads the organisation subtree rooted at the user's OrgId; each tree is flattened,
            // duplicates are removed, and the IDs are joined into a comma-separated list such as
            // "5,7,9" for the OrgIds claim.
            var orgs = await Db.Queryable<SysOrg>().ToTreeAsync(t => t.Children, t => t.ParentId, entity.User.OrgId);
            if (orgs.Count > 0)
            {
                var orgIds = string.Join(",", orgs.SelectMany(p => TreeToArrayBFS(p)).Select(p => p.Id).Distinct());
                otherClaims.Add(new Claim(ClaimsConstant.OrgIds, orgIds));
            }
        }
        // - 自定义权限选项
        var dataScopePermissions = entity.User.SysRoles.SelectMany(p => p.Permissions ?? []).Distinct().ToList();
        if (dataScopePermissions.Count > 0)
        {
            // Matching data-scope rows are grouped by DictType, so the claim holds JSON shaped
            // like {"type": ["v1","v2"]}.
            var perms = (await Db.Queryable<SysDataScope>().Where(t => dataScopePermissions.Contains(t.Id)).ToListAsync()).GroupBy(p => p.DictType);
            var permissions = new Dictionary<string, string[]>();
            foreach (var per in perms)
            {
                permissions.Add(per.Key, per.Select(p => p.DictValue).ToArray());
            }
            otherClaims.Add(new Claim(ClaimsConstant.CustomPermissions, permissions.ToJsonString()));
        }

        // Expiry is in seconds, with 3600 passed as the fallback; sliding expiry stays off unless
        // configured.
        var tokenExpire = this.GetConfig(CachePrefix.SysTokenExpire).ToSafeInt(3600);
        var tokenSlidingExpire = this.GetConfig(CachePrefix.SysTokenSlidingExpire).ToSafeBool(false);
        return InternalLogin(entity, tokenExpire, tokenSlidingExpire, out _, [.. otherClaims]);
    }

    /// <summary>
    /// 退出登录
    /// </summary>
    /// <returns></returns>
    [HttpPost]
    public async Task<ActionResult> Logout()
    {
        var accToken = Request.Headers["Authorization"].ToString();
        if (accToken != null && accToken.StartsWith("Bearer "))
        {
            // The token is only decoded here, not validated, to recover the key under which
            // InternalLogin cached it.
            var jwtToken = new JwtSecurityToken(accToken["Bearer ".Length..].Trim());
            var key = jwtToken.CacheKey();
            await Cache.RemoveAsync(key);
        }
        // Returns Ok whether or not a bearer token was present.
        return Ok();
    }

    /// <summary>
    /// 登录内部实现
    /// </summary>
    /// <param name="identity"></param>
    /// <param name="tokenExpire"></param>
    /// <param name="tokenSlidingExpire"></param>
    /// <param name="otherClaims"></param>
    /// <returns></returns>
    private string InternalLogin(SysIdentity identity, int tokenExpire, bool tokenSlidingExpire, out List<Claim> claims, params Claim[] otherClaims)
    {
        var user = identity.User;
        var jwtConfig = Config.GetConfig<JwtConfig>();

        // 统计所有角色的数据范围权限
        var finalDataScope = DataScopeEnum.Self;
        // Recomputed from the same roles, so the DataScope claim matches the union Login used for
        // the OrgIds decision.
        user.SysRoles?.ForEach(role => finalDataScope |= role.DataScope);
        
        claims = [
            new Claim(ClaimsConstant.UserId, user.Id.ToString()),
            new Claim(ClaimsConstant.UserName, user.Name),
            new Claim(ClaimsConstant.TenantId, $"{(user.TenantId.HasValue ? $"{user.TenantId}" : "")}"),
            new Claim(ClaimsConstant.OrgId, $"{(user.OrgId.HasValue ? $"{user.OrgId}" : "")}"),
            new Claim(ClaimsConstant.OrgName, $"{user.SysOrg?.Name??""}"),
            new Claim(ClaimsConstant.Super, $"{user.AccountType == AccountTypeEnum.SuperAdmin}"),
            new Claim(ClaimsConstant.Identifier, identity.Identifier),
            new Claim(ClaimsConstant.DataScope, $"{(int)finalDataScope}"),
            .. otherClaims
        ];
        var token = Extensions.CreateJwtSecurityToken(claims, jwtConfig.AccessSecret, jwtConfig.Issuer, jwtConfig.Audience, out var jwtSecurityToken);
        var key = jwtSecurityToken.CacheKey();
        // apply token expired
        var opt = new Microsoft.Extensions.Caching.Distributed.DistributedCacheEntryOptions();
        if (tokenSlidingExpire)
        {
            // Sliding expiry restarts the window each time the entry is read; absolute expiry ends
            // it tokenExpire seconds after login, however often it is used.
            opt.SetSlidingExpiration(TimeSpan.FromSeconds(tokenExpire));
        }
        else
        {
            opt.SetAbsoluteExpiration(TimeSpan.FromSeconds(tokenExpire));
        }
        // Maps the token's key to the user ID; Logout removes this entry using the same CacheKey
        // derivation.
        Cache.SetString(key, user.Id.ToString()!, opt);
        return token;
    }
    #endregion
}
