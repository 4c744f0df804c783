/*
 * Maps one request whitelist entry: a full API path with an enabled flag that defaults to true and
 * an optional remark.
 */
namespace OBTARIX.WebSystem.Entitys;

/// <summary>
/// 请求白名单
/// </summary>
public class SysWhiteList : EntityBase, IStatus
{
    [SugarColumn(ColumnDescription = "API全路径")]
    public virtual string Path { get; set; } = string.Empty;

    [SugarColumn(ColumnDescription = "状态")]
    public virtual bool Status { get; set; } = true;

    [SugarColumn(ColumnDescription = "备注")]
    public virtual string? Remark { get; set; }
}
