/*
 * Maps one SMS template identified by TemplateCode, holding its content text and an optional type,
 * with an enabled flag that defaults to true.
 */
namespace OBTARIX.WebSystem.Entitys;

/// <summary>
/// 短信模板
/// </summary>
public class SysSmsTemplate : EntityBase, IStatus
{
    [SugarColumn(ColumnDescription = "模板名称")]
    public virtual string TemplateName { get; set; } = string.Empty;

    [SugarColumn(ColumnDescription = "模板编码")]
    public virtual string TemplateCode { get; set; } = string.Empty;

    [SugarColumn(ColumnDescription = "模板类型")]
    public virtual string? TemplateType { get; set; }

    [SugarColumn(ColumnDescription = "模板内容")]
    public virtual string TemplateContent { get; set; } = string.Empty;

    [SugarColumn(ColumnDescription = "状态")]
    public virtual bool Status { get; set; } = true;
}
