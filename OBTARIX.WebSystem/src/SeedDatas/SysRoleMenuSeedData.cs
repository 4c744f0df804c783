/*
 * Seeds SysRoleMenu rows from the Records array of the embedded resource named with the assembly
 * name plus SeedDatas.DataFiles.sysrolemenu.json.
 */
namespace OBTARIX.WebSystem.SeedDatas;

/// <summary>
/// 角色菜单表种子数据
/// </summary>
public class SysRoleMenuSeedData : IEntitySeedData<SysRoleMenu>
{
    public IEnumerable<SysRoleMenu> HasData()
    {
        var file = this.GetExecutingAssemblySeedDataRecords<SysRoleMenu>("SeedDatas.DataFiles.sysrolemenu.json");
        return file.Records;
    }
}
