/*
 * Stores one named configuration value per Code; GetConfig and GetConfigAsync look rows up by Code
 * and cache the Value for a day, so an edited row may not be seen until that cache entry is
 * refreshed.
 */
namespace OBTARIX.WebSystem.Entitys;

/// <summary>
/// 系统配置
/// </summary>
public class SysConfig : EntityBase, IStatus, ISysFlag
{
    [SugarColumn(ColumnDescription = "名称")]
    public virtual string Name { get; set; } = string.Empty;

    [SugarColumn(ColumnDescription = "编码")]
    public virtual string Code { get; set; } = string.Empty;

    [SugarColumn(ColumnDescription = "值")]
    public virtual string? Value { get; set; }

    [SugarColumn(ColumnDescription = "系统内置")]
    public virtual bool SysFlag { get; set; }

    [SugarColumn(ColumnDescription = "状态")]
    public virtual bool Status { get; set; } = true;

    [SugarColumn(ColumnDescription = "数据范围")]
    public virtual DataScopeEnum DataScope { get; set; }

    [SugarColumn(ColumnDescription = "备注")]
    public virtual string? Remark { get; set; }
}
