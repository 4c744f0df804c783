/*
 * Seeds two system roles, super_role and admin_role, in the default tenant, using fixed ids from
 * Constants. Both roles have DataScope All and SysFlag true, and both are seeded with Disabled set
 * to true. The two differ only in Id, Code, Name and the role each id names.
 */
namespace OBTARIX.WebSystem.SeedDatas;

/// <summary>
/// 角色表种子数据
/// </summary>
public class SysRoleSeedData : IEntitySeedData<SysRole>
{
    public IEnumerable<SysRole> HasData()
    {
        return [
            new SysRole {
                Id = Constants.DefaultSuperRoleId,
                TenantId = Constants.DefaultTenantId,
                Code = "super_role",
                Name = "超级管理员",
                DataScope = DataScopeEnum.All,
                SysFlag = true,
                Disabled = true,
                Remark = "系统默认"
            },
            new SysRole {
                Id = Constants.DefaultAdminRoleId,
                TenantId = Constants.DefaultTenantId,
                Code = "admin_role",
                Name = "系统管理员",
                DataScope = DataScopeEnum.All,
                SysFlag = true,
                Disabled = true,
                Remark = "系统默认"
            }
        ];
    }
}
