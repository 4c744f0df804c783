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
                Id = 1300000000201,
                TenantId = 1300000000001,
                Code = "super_role",
                Name = "超级管理员",
                DataScope = DataScopeEnum.All,
                SysFlag = true,
                Disabled = true,
                Remark = "系统默认"
            },
            new SysRole {
                Id = 1300000000202,
                TenantId = 1300000000001,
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
