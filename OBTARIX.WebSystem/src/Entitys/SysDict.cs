/*
 * Maps a dictionary header identified by DictType; its entries are SysDictItem rows that point
 * back to it through DictId.
 */
namespace OBTARIX.WebSystem.Entitys;

/// <summary>
/// 字典
/// </summary>
public class SysDict : EntityBase, IStatus
{
    [SugarColumn(ColumnDescription = "名称")]
    public virtual string Name { get; set; } = string.Empty;

    /// <summary>
    /// SysDataScope.DictType names a dictionary by this same value.
    /// </summary>
    [SugarColumn(ColumnDescription = "字典类型")]
    public virtual string DictType { get; set; } = string.Empty;

    [SugarColumn(ColumnDescription = "标签模式")]
    public virtual bool HasTag { get; set; }

    [SugarColumn(ColumnDescription = "状态")]
    public virtual bool Status { get; set; } = true;

    [SugarColumn(ColumnDescription = "备注")]
    public virtual string? Remark { get; set; }

    /// <summary>
    /// 字典项树
    /// </summary>
    [SugarColumn(IsIgnore = true)]
    public virtual List<SysDictItem>? Items { get; set; }
}
