/*
 * Maps one released app installer version to a table row, keyed by application code and version,
 * with an enabled flag; the installer paging query model filters these rows by an exact Code.
 */
namespace OBTARIX.WebSystem.Entitys;

/// <summary>
/// APP安装包版本
/// </summary>
public class SysAppInstaller : EntityBase, IStatus
{
    [SugarColumn(ColumnDescription = "应用编号")]
    public virtual string Code { get; set; } = string.Empty;

    /// <summary>
    /// 版本，形如 1.2.3
    /// </summary>
    [SugarColumn(ColumnDescription = "版本")]
    public virtual string Version { get; set; } = string.Empty;

    /// <summary>
    /// 由版本计算的可排序版本号，1.2.3 为 1002003
    /// </summary>
    [SugarColumn(ColumnDescription = "版本号")]
    public virtual int VersionNumber { get; set; }

    /// <summary>
    /// Kept as free text, so it is not checked or compared as a date.
    /// </summary>
    [SugarColumn(ColumnDescription = "发布日期")]
    public virtual string? ReleaseDate { get; set; }

    [SugarColumn(ColumnDescription = "状态")]
    public virtual bool Status { get; set; }
}
