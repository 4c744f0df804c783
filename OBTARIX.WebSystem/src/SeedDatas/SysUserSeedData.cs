/*
 * Seeds the single built-in super administrator user, placed in the default tenant and
 * organisation under the default user Id.
 */
using OBTARIX.WebCore;

namespace OBTARIX.WebSystem.SeedDatas;

/// <summary>
/// 用户表种子数据：超级管理员，其登录身份见 SysIdentitySeedData
/// </summary>
public class SysUserSeedData : IEntitySeedData<SysUser>
{
    public IEnumerable<SysUser> HasData()
    {
        return [
            new SysUser {
                // Fixed Ids let other seed data and code refer to this user, its org and its
                // tenant without a lookup.
                Id = Constants.DefaultUserId,
                TenantId = Constants.DefaultTenantId,
                OrgId = Constants.DefaultOrgId,
                Name = "超级管理员",
                AccountType = AccountTypeEnum.SuperAdmin,
                Status = true,
                Remark = "系统默认"
            }
        ];
    }
}
