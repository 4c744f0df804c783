/*
 * Maps one dictionary entry, kept as a tree inside its dictionary: DictId names the owning SysDict
 * and ParentId names the parent entry.
 */
namespace OBTARIX.WebSystem.Entitys;

/// <summary>
/// 字典项
/// </summary>
public class SysDictItem : EntityBase, ITree<SysDictItem>, IStatus
{
    [SugarColumn(ColumnDescription = "字典Id")]
    public virtual long DictId { get; set; }

    [SugarColumn(ColumnDescription = "父节点Id")]
    public virtual long ParentId { get; set; }

    [SugarColumn(ColumnDescription = "显示文字")]
    public virtual string DictLabel { get; set; } = string.Empty;

    [SugarColumn(ColumnDescription = "字典值")]
    public virtual string DictValue { get; set; } = string.Empty;

    [SugarColumn(ColumnDescription = "显示顺序")]
    public virtual int DictSort { get; set; }

    [SugarColumn(ColumnDescription = "颜色")]
    public virtual string? Color { get; set; }

    [SugarColumn(ColumnDescription = "标签样式")]
    public virtual string? ClassSetting { get; set; }

    [SugarColumn(ColumnDescription = "自定义样式")]
    public virtual string? StyleSetting { get; set; }

    [SugarColumn(ColumnDescription = "扩展数据")]
    public virtual string? ExtData { get; set; }

    [SugarColumn(ColumnDescription = "状态")]
    public virtual bool Status { get; set; } = true;

    /// <summary>
    /// Not a column, so it is null after a plain query and only holds child entries once code fills
    /// it.
    /// </summary>
    [SugarColumn(IsIgnore = true)]
    public virtual List<SysDictItem>? Children { get; set; }
}
