/*
 * Claim type names as short plain strings rather than standard claim URIs. Code that writes claims
 * into a token and code that reads them must both use these constants to match.
 */
namespace OBTARIX.WebCore;

public sealed class ClaimsConstant
{
    public const string UserId = "Id";

    public const string UserName = "Name";

    public const string RoleName = "Role";

    public const string Identifier = "Identifier";

    public const string OrgId = "OrgId";
    
    public const string TenantId = "TenantId";

    public const string Super = "Super";

    public const string OrgName = "OrgName";

    public const string DataScope = "DataScope";

    public const string OrgIds = "OrgIds"; // 成员所在组织

    public const string CustomPermissions = "CustomPermissions";
}
