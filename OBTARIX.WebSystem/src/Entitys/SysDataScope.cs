/*
 * Maps a custom data-permission entry that allows one dictionary value under one dictionary type;
 * roles refer to these rows by Id through their Permissions list.
 */
namespace OBTARIX.WebSystem.Entitys;

/// <summary>
/// 自定义数据权限：DictType 字典下允许的一个 DictValue
/// </summary>
public class SysDataScope : EntityBase
{
    [SugarColumn(ColumnDescription = "名称")]
    public virtual string Name { get; set; } = string.Empty;

    [SugarColumn(ColumnDescription = "字典类型")]
    public virtual string DictType { get; set; } = string.Empty;

    [SugarColumn(ColumnDescription = "字典值")]
    public virtual string DictValue { get; set; } = string.Empty;

    [SugarColumn(ColumnDescription = "备注")]
    public virtual string? Remark { get; set; }
}
