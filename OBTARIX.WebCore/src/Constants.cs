/*
 * Fixed ids for the default tenant, organization, user, identity, and the super-admin and admin
 * roles, plus a default route. DefaultRouteTemplate is the same "/api/[controller]" template that
 * the parameterless ControllerRouteTemplateAttribute passes.
 */
namespace OBTARIX.WebCore;

public class Constants
{
    /// <summary>
    /// 默认租户
    /// </summary>
    public const long DefaultTenantId = 1300000000001;

    /// <summary>
    /// 默认部门
    /// </summary>
    public const long DefaultOrgId = 1300000000101;

    /// <summary>
    /// 默认用户
    /// </summary>
    public const long DefaultUserId = 1300000000111;

    /// <summary>
    /// 默认身份
    /// </summary>
    public const long DefaultIdentityId = 1300000001111;

    /// <summary>
    /// 默认超管角色
    /// </summary>
    public const long DefaultSuperRoleId = 1300000000201;

    /// <summary>
    /// 默认管理员角色
    /// </summary>
    public const long DefaultAdminRoleId = 1300000000202;

    /// <summary>
    /// 默认路由
    /// </summary>
    public const string DefaultRouteTemplate = "/api/[controller]";
}
