/*
 * Maps one operation log row, stored in monthly tables; OperationLogFilter fills Action,
 * Description and DataId from the request's log metadata after the action has run.
 */
namespace OBTARIX.WebSystem.Entitys;

/// <summary>
/// 操作日志，按创建时间分表
/// </summary>
[SplitTable(SplitType.Month)]
public class SysOperationLog : EntityBase
{
    [SugarColumn(ColumnDescription = "操作类型")]
    public virtual OperationActionEnum Action { get; set; }

    [SugarColumn(ColumnDescription = "描述")]
    public virtual string? Description { get; set; }

    /// <summary>
    /// Stored as text, so any kind of key can be recorded; AttachOperationLog passes it as a
    /// string.
    /// </summary>
    [SugarColumn(ColumnDescription = "数据Id")]
    public virtual string? DataId { get; set; }

    [SugarColumn(ColumnDescription = "IP地址")]
    public virtual string? IpAddress { get; set; }

    [SugarColumn(ColumnDescription = "浏览器标识")]
    public virtual string? UserAgent { get; set; }

    /// <summary>
    /// 操作是否成功
    /// </summary>
    [SugarColumn(ColumnDescription = "是否成功")]
    public virtual bool Status { get; set; }
}
