/*
 * Seeds the single default organization in the default tenant, with the default user as director,
 * ParentId 0, order number 1 and an empty code.
 */
namespace OBTARIX.WebSystem.SeedDatas;

/// <summary>
/// 组织表种子数据
/// </summary>
public class SysOrgSeedData : IEntitySeedData<SysOrg>
{
    public IEnumerable<SysOrg> HasData()
    {
        return [
            new SysOrg {
                Id = Constants.DefaultOrgId,
                DirectorId = Constants.DefaultUserId,
                TenantId = Constants.DefaultTenantId,
                ParentId = 0,
                Name = "星河数码",
                OrderNo = 1,
                Code = string.Empty,
                Remark = "系统默认"
            }
        ];
    }
}
