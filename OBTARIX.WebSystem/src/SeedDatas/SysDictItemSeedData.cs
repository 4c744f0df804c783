/*
 * Seeds SysDictItem rows from the Records array of the embedded resource named with the assembly
 * name plus SeedDatas.DataFiles.sysdictitem.json.
 */
namespace OBTARIX.WebSystem.SeedDatas;

/// <summary>
/// 字典数据表种子数据
/// </summary>
public class SysDictItemSeedData : IEntitySeedData<SysDictItem>
{
    public IEnumerable<SysDictItem> HasData()
    {
        var file = this.GetExecutingAssemblySeedDataRecords<SysDictItem>("SeedDatas.DataFiles.sysdictitem.json");
        return file.Records;
    }
}
