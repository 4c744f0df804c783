/*
 * Adds helpers to GeneralController that use its Cache and Db: short-lived security codes, a
 * phone-in-use check, cached role and menu Id lists, cached configuration values, edits to the
 * current request's operation log entry, and a null guard. Each cached lookup follows one pattern:
 * passing fromCache false removes the key first, so GetOrCreate reloads from the database and
 * caches the fresh result.
 */
using System.Diagnostics.CodeAnalysis;
using Mapster;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Distributed;
using System.Security.Claims;
using Microsoft.VisualBasic;
using OBTARIX.WebSystem.Attributes;
namespace OBTARIX.WebSystem;

/// <summary>
/// GeneralController 扩展辅助
/// </summary>
public static class GeneralControllerExtensions
{
	/// <summary>
	/// 创建安全码
	/// <para>将用于手机、邮箱验证的验证码写入缓存，设置5分钟过期</para>
	/// </summary>
	/// <param name="controller"></param>
	/// <param name="uniqueId"></param>
	/// <param name="securityCode"></param>
	public static async Task CreateSecurityCode(this GeneralController controller, string uniqueId, string securityCode)
	{
		// The key is the fixed prefix plus uniqueId, so a new code for the same uniqueId replaces
		// the previous one and restarts the five-minute window.
		await controller.Cache.SetStringAsync("SecurityCode:" + uniqueId, securityCode, new DistributedCacheEntryOptions
		{
			AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(5),
		});
	}

	/// <summary>
	/// 验证验证码
	/// </summary>
	/// <param name="uniqueId"></param>
	/// <param name="securityCode"></param>
	/// <returns></returns>
	public static async Task<bool> VerifySecurityCode(this GeneralController controller, string uniqueId, string securityCode)
	{
		// Reads the code stored by CreateSecurityCode under the same key; once it has expired, or
		// if none was created, this is null.
		var cachedCode = await controller.Cache.GetStringAsync("SecurityCode:" + uniqueId);
		// A missing or empty cached code always fails; otherwise case is ignored, so "AB12"
		// matches "ab12". A successful check leaves the code in the cache until it expires.
		return !string.IsNullOrEmpty(cachedCode) && cachedCode.ToLower().Equals(securityCode.ToLower());
	}

	/// <summary>
	/// 重复的手机号
	/// </summary>
	/// <param name="phone">手机号</param>
	public static async Task<bool> DuplicatePhone(this GeneralController controller, [FromQuery][Phone(ErrorMessage = "请输入正确的手机号")] string phone)
	{
		// Looks in both places a phone number can appear, the user's phone and a login identifier;
		// a match in either counts as a duplicate.
		var check1 = await controller.Db.Queryable<SysUser>().AnyAsync(o => o.Phone == phone);
		var check2 = await controller.Db.Queryable<SysIdentity>().AnyAsync(o => o.Identifier == phone);
		return check1 || check2;
	}

	/// <summary>
	/// 获取用户角色id集合
	/// </summary>
	/// <param name="controller"></param>
	/// <param name="userId">用户id</param>
	/// <param name="fromCache">从缓存中获取，如果需要实时数据，设置为false</param>
	public async static Task<List<long>> GetUserRoleIds(this GeneralController controller, long userId, bool fromCache = true)
	{
		// The interpolation contains a literal $ before the Id, so user 42 gives the key
		// "GetUserRoleIds:$42"; any code that reads or clears this entry must build the key the
		// same way.
		var cacheKey = $"{nameof(GetUserRoleIds)}:${userId}";
		// Dropping the entry first makes GetOrCreateAsync miss and run the query, so the caller
		// gets current rows and the fresh list replaces the cached one.
		if (!fromCache) controller.Cache.Remove(cacheKey);
		return await controller.Cache.GetOrCreateAsync(cacheKey, async x =>
		{
			// Kept for 30 seconds, so role changes made elsewhere reach cached callers within that
			// time.
			x.SetAbsoluteExpiration(TimeSpan.FromSeconds(30));
			// Filters through the Role navigation, keeping only links whose role has Status true;
			// a user with no enabled roles gets an empty list, which is cached as well.
			return await controller.Db.Queryable<SysUserRole>().Where(t => t.UserId == userId).Where(t => t.Role.Status).Select(t => t.RoleId).ToListAsync();
		});
	}

	/// <summary>
	/// 获取角色菜单id集合
	/// </summary>
	/// <param name="controller"></param>
	/// <param name="roleId">角色id</param>
	/// <param name="fromCache">从缓存中获取，如果需要实时数据，设置为false</param>
	public async static Task<List<long>> GetRoleMenuIds(this GeneralController controller, long roleId, bool fromCache = true)
	{
		var cacheKey = $"{nameof(GetRoleMenuIds)}:${roleId}";
		if (!fromCache) controller.Cache.Remove(cacheKey);
		return await controller.Cache.GetOrCreateAsync(cacheKey, async x =>
		{
			x.SetAbsoluteExpiration(TimeSpan.FromSeconds(30));
			// Keeps only links whose menu has Status true; links to disabled menus are left out
			// while their SysRoleMenu rows remain.
			return await controller.Db.Queryable<SysRoleMenu>().Where(t => t.RoleId == roleId).Where(t => t.Menu.Status).Select(t => t.MenuId).ToListAsync();
		});
	}

	/// <summary>
	/// 获取角色菜单id集合
	/// </summary>
	/// <param name="controller"></param>
	/// <param name="roleIds">角色id集合</param>
	/// <param name="fromCache">从缓存中获取，如果需要实时数据，设置为false</param>
	public async static Task<List<long>> GetRoleMenuIds(this GeneralController controller, List<long> roleIds, bool fromCache = true)
	{
		// Concatenates each role's list in the order of roleIds and keeps duplicates: roles 1 and
		// 2 with menus [10, 11] and [11, 12] give [10, 11, 11, 12]. An empty roleIds gives an
		// empty list.
		var menuIds = new List<long>();
		foreach (long roleId in roleIds)
		{
			menuIds.AddRange(await GetRoleMenuIds(controller, roleId, fromCache));
		}
		return menuIds;
	}

	/// <summary>
	/// 获取系统配置值对
	/// </summary>
	/// <param name="controller"></param>
	/// <param name="configKey">系统配置业务key</param>
	/// <param name="fromCache">从缓存中获取，如果需要实时数据，设置为false</param>
	/// <returns></returns>
	public static string GetConfig(this GeneralController controller, string configKey, bool fromCache = true)
	{
		var cacheKey = $"SysConfig:{configKey}";
		if (!fromCache) controller.Cache.Remove(cacheKey);
		return controller.Cache.GetOrCreate(cacheKey, x =>
		{
			x.SetAbsoluteExpiration(TimeSpan.FromDays(1));
			// A missing row and a null Value both become an empty string, and that empty result is
			// cached for a day like any other value.
			return controller.Db.Queryable<SysConfig>().Single(o => o.Code == configKey)?.Value ?? string.Empty;
		});
	}

	/// <summary>
	/// 获取系统配置值对(异步方式)
	/// </summary>
	/// <param name="controller"></param>
	/// <param name="configKey">系统配置业务key</param>
	/// <param name="fromCache">从缓存中获取，如果需要实时数据，设置为false</param>
	/// <returns></returns>
	public async static Task<string> GetConfigAsync(this GeneralController controller, string configKey, bool fromCache = true)
	{
		var cacheKey = $"SysConfig:{configKey}";
		if (!fromCache) controller.Cache.Remove(cacheKey);
		return await controller.Cache.GetOrCreateAsync(cacheKey, async x =>
		{
			x.SetAbsoluteExpiration(TimeSpan.FromDays(1));
			return (await controller.Db.Queryable<SysConfig>().SingleAsync(o => o.Code == configKey))?.Value ?? string.Empty;
		});
	}

	/// <summary>
	/// 附加操作日志
	/// </summary>
	/// <param name="controller"></param>
	/// <param name="action"></param>
	public static void AttachOperationLog(this GeneralController controller, OperationActionEnum action)
	{
		// Finds the per-request metadata that OperationLogFilter appends to the endpoint; on
		// endpoints that are not logged, or when the operation-log setting is off, it is absent
		// and the call does nothing.
		var operationLog = controller.HttpContext.GetEndpoint().Metadata.GetMetadata<IOperationLogMetadata>();
		//可通过 controller.AttachOperationLog(OperationActionEnum.Other) 实现动态修改
		if (operationLog != null)
		{
			operationLog.ChangeAction(action);
		}
	}

	/// <summary>
	/// 附加操作日志
	/// </summary>
	/// <param name="controller"></param>
	/// <param name="action"></param>
	/// <param name="description"></param>
	public static void AttachOperationLog(this GeneralController controller, OperationActionEnum action, string description)
	{
		var operationLog = controller.HttpContext.GetEndpoint().Metadata.GetMetadata<IOperationLogMetadata>();
		//可通过 controller.AttachOperationLog(OperationActionEnum.Other) 实现动态修改
		if (operationLog != null)
		{
			operationLog.ChangeAction(action);
			//可通过 controller.AttachOperationLog("xxx") 实现动态修改 
			operationLog.ChangeDescription(description);
		}
	}

	/// <summary>
	/// 附加操作日志
	/// </summary>
	/// <param name="controller"></param>
	/// <param name="action"></param>
	/// <param name="description"></param>
	/// <param name="dataId"></param>
	public static void AttachOperationLog(this GeneralController controller, OperationActionEnum action, string description, string dataId)
	{
		// Sets action, description and data Id together; the filter copies all three into the
		// SysOperationLog row after the action returns.
		var operationLog = controller.HttpContext.GetEndpoint().Metadata.GetMetadata<IOperationLogMetadata>();
		//可通过 controller.AttachOperationLog(OperationActionEnum.Other) 实现动态修改
		if (operationLog != null)
		{
			operationLog.ChangeAction(action);
			//可通过 controller.AttachOperationLog("xxx") 实现动态修改 
			operationLog.ChangeDescription(description);
			//可通过 controller.AttachOperationLog("xxx", "xxx") 实现动态修改
			operationLog.ChangeDataId(dataId);
		}
	}

	/// <summary>
	/// 附加操作日志
	/// </summary>
	/// <param name="controller"></param>
	/// <param name="description"></param>
	public static void AttachOperationLog(this GeneralController controller, string description)
	{
		var operationLog = controller.HttpContext.GetEndpoint().Metadata.GetMetadata<IOperationLogMetadata>();
		if (operationLog != null)
		{
			//可通过 controller.AttachOperationLog("xxx") 实现动态修改 
			operationLog.ChangeDescription(description);
		}
	}

	/// <summary>
	/// 附加操作日志
	/// </summary>
	/// <param name="controller"></param>
	/// <param name="description"></param>
	/// <param name="dataId"></param>
	public static void AttachOperationLog(this GeneralController controller, string description, string dataId)
	{
		var operationLog = controller.HttpContext.GetEndpoint().Metadata.GetMetadata<IOperationLogMetadata>();
		if (operationLog != null)
		{
			//可通过 controller.AttachOperationLog("xxx") 实现动态修改 
			operationLog.ChangeDescription(description);
			//可通过 controller.AttachOperationLog("xxx", "xxx") 实现动态修改
			operationLog.ChangeDataId(dataId);
		}
	}

	/// <summary>
	/// Throws a plain Exception carrying msg when val is null and does nothing otherwise, so a
	/// caller can guard a lookup result in one line.
	/// </summary>
	public static void ThrowIfNull(this GeneralController controller, object? val, string msg)
	{
        if (val == null)
        {
			throw new Exception(msg);
        }
    }
}
