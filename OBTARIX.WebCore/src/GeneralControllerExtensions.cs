using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using System.Security.Claims;

namespace OBTARIX.WebCore;
/// <summary>
/// GeneralController 扩展方法，提供获取服务和声明相关信息的便捷方法
/// </summary>
public static class GeneralControllerExtensions
{
    /// <summary>
    /// 获取必需服务 依赖注入服务
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="controller"></param>
    /// <returns></returns>
    public static Lazy<T> GetRequiredLazyService<T>(this ControllerBase controller) where T : class
    {
        return new(() => controller.HttpContext.RequestServices.GetRequiredService<T>());
    }

    /// <summary>
    /// 获取服务集合 依赖注入服务
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="controller"></param>
    /// <returns></returns>
    public static Lazy<IEnumerable<T>> GetLazyServices<T>(this ControllerBase controller) where T : class
    {
        return new(() => controller.HttpContext.RequestServices.GetServices<T>());
    }
    /// <summary>
    /// 获取必需服务
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="controller"></param>
    /// <returns></returns>
    public static T GetRequiredService<T>(this ControllerBase controller) where T : class
    {
        return controller.HttpContext.RequestServices.GetRequiredService<T>();
    }
    /// <summary>
    /// 获取服务
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="controller"></param>
    /// <returns></returns>
    public static T? GetService<T>(this ControllerBase controller) where T : class
    {
        return controller.HttpContext.RequestServices.GetService<T>();
    }

    /// <summary>
    /// 获取服务集合，用于解决单例获取多例服务问题
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="controller"></param>
    /// <returns></returns>
    public static IEnumerable<T> GetServices<T>(this ControllerBase controller) where T : class
    {
        return controller.HttpContext.RequestServices.GetServices<T>();
    }

    /// <summary>
    /// 获取指定类型的声明值
    /// </summary>
    /// <param name="claims">声明集合</param>
    /// <param name="claimTypes">声明类型</param>
    /// <returns>声明值</returns>
    public static string GetClaimsValue(this IEnumerable<Claim> claims, string claimTypes)
    {
        return claims.FirstOrDefault(c => c.Type == claimTypes)?.Value ?? string.Empty;
    }

    /// <summary>
    /// 获取指定类型声明值列表
    /// </summary>
    /// <param name="claims">声明集合</param>
    /// <param name="claimTypes">声明类型</param>
    /// <returns>声明值列表</returns>
    public static string[] GetClaimsValueList(this IEnumerable<Claim> claims, string claimTypes)
    {
        return claims.Where(p => p.Type == claimTypes)
                     .Select(p => p.Value)
                     .ToArray();
    }

    /// <summary>
    /// 获取用户ID
    /// </summary>
    /// <param name="claims">声明集合</param>
    /// <returns>用户ID</returns>
    public static long? GetUserId(this IEnumerable<Claim> claims)
    {
        if (long.TryParse(claims.GetClaimsValue(ClaimsConstant.UserId), out var claimValue))
        {
            return claimValue;
        }
        return default;
    }

    /// <summary>
    /// 获取用户名
    /// </summary>
    /// <param name="claims">声明集合</param>
    /// <returns>用户名</returns>
    public static string GetUserName(this IEnumerable<Claim> claims)
    {
        return claims.GetClaimsValue(ClaimsConstant.UserName);
    }

    /// <summary>
    /// 获取角色名
    /// </summary>
    /// <param name="claims">声明集合</param>
    /// <returns>角色名</returns>
    public static string GetRoleName(this IEnumerable<Claim> claims)
    {
        return claims.GetClaimsValue(ClaimsConstant.RoleName);
    }

    /// <summary>
    /// 获取标识唯一ID
    /// </summary>
    /// <param name="claims">声明集合</param>
    /// <returns>标识唯一ID</returns>
    public static string GetIdentifier(this IEnumerable<Claim> claims)
    {
        return claims.GetClaimsValue(ClaimsConstant.Identifier);
    }

    /// <summary>
    /// 获取租户ID
    /// </summary>
    /// <param name="claims">声明集合</param>
    /// <returns>租户ID</returns>
    public static long? GetTenantId(this IEnumerable<Claim> claims)
    {
        if (long.TryParse(claims.GetClaimsValue(ClaimsConstant.TenantId), out var claimValue))
        {
            return claimValue;
        }
        return default;
    }

    /// <summary>
    /// 获取组织ID
    /// </summary>
    /// <param name="claims">声明集合</param>
    /// <returns>组织ID</returns>
    public static long? GetOrgId(this IEnumerable<Claim> claims)
    {
        if (long.TryParse(claims.GetClaimsValue(ClaimsConstant.OrgId), out var claimValue))
        {
            return claimValue;
        }
        return default;
    }

    /// <summary>
    /// 获取数据范围权限
    /// </summary>
    /// <param name="claims">声明集合</param>
    /// <returns>数据范围权限枚举</returns>
    public static DataScopeEnum GetDataScope(this IEnumerable<Claim> claims)
    {
        if (int.TryParse(claims.GetClaimsValue(ClaimsConstant.DataScope), out var claimValue))
        {
            return (DataScopeEnum)claimValue;
        }
        return DataScopeEnum.Self;
    }

    /// <summary>
    /// 获取组织ID集合
    /// </summary>
    /// <param name="claims">声明集合</param>
    /// <returns>组织ID集合</returns>
    public static List<long> GetOrgIds(this IEnumerable<Claim> claims)
    {
        List<long> ids = [];
        foreach (var id in claims.GetClaimsValue(ClaimsConstant.OrgIds).ToSafeString("").Split(",", StringSplitOptions.RemoveEmptyEntries))
        {
            ids.Add(id.ToSafeLong(0L));
        }
        return ids;
    }

    /// <summary>
    /// 获取自定义权限集合
    /// </summary>
    /// <param name="claims">声明集合</param>
    /// <returns>自定义权限集合</returns>
    public static Dictionary<string, string[]> GetCustomPermissions(this IEnumerable<Claim> claims)
    {
        return claims.GetClaimsValue(ClaimsConstant.CustomPermissions)
            .ToSafeObject<Dictionary<string, string[]>>(new Dictionary<string, string[]>());
    }
    /// <summary>
    /// 获取组织名
    /// </summary>
    /// <param name="claims">声明集合</param>
    /// <returns>组织名</returns>
    public static string GetOrgName(this IEnumerable<Claim> claims)
    {
        return claims.GetClaimsValue(ClaimsConstant.OrgName);
    }
    /// <summary>
    /// 是否为超管
    /// </summary>
    /// <param name="claims">声明集合</param>
    /// <returns>是否为超管</returns>
    public static bool GetSuper(this IEnumerable<Claim> claims)
    {
        if (bool.TryParse(claims.GetClaimsValue(ClaimsConstant.Super), out bool claimValue))
        {
            return claimValue;
        }
        return false;
    }
}
