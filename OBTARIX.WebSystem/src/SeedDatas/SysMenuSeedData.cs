/*
 * Seeds SysMenu rows from the Records array of the embedded resource named with the assembly name
 * plus SeedDatas.DataFiles.sysmenu.json.
 */
namespace OBTARIX.WebSystem.SeedDatas;

/// <summary>
/// 菜单表种子数据
/// </summary>
public class SysMenuSeedData : IEntitySeedData<SysMenu>
{
    public IEnumerable<SysMenu> HasData()
    {
        var file = this.GetExecutingAssemblySeedDataRecords<SysMenu>("SeedDatas.DataFiles.sysmenu.json");
        return file.Records;
    }
}
