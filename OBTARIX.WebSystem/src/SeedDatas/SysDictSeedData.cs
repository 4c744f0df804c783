/*
 * Seeds SysDict rows from the Records array of the embedded resource named with the assembly name
 * plus SeedDatas.DataFiles.sysdict.json.
 */
namespace OBTARIX.WebSystem.SeedDatas;

/// <summary>
/// 字典类型表种子数据
/// </summary>
public class SysDictSeedData : IEntitySeedData<SysDict>
{
    public IEnumerable<SysDict> HasData()
    {
        var file = this.GetExecutingAssemblySeedDataRecords<SysDict>("SeedDatas.DataFiles.sysdict.json");
        return file.Records;
    }
}
