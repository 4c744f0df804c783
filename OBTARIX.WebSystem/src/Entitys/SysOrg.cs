/*
 * Maps one organisation node of a per-tenant tree; ParentId links to the parent org, users point
 * here through OrgId, and DirectorId holds the Id of the person in charge.
 */
namespace OBTARIX.WebSystem.Entitys;

/// <summary>
/// 机构
/// </summary>
public class SysOrg : EntityTenant, ITree<SysOrg>, IStatus, ISysFlag
{
    [SugarColumn(ColumnDescription = "父节点Id")]
    public virtual long ParentId { get; set; }

    [SugarColumn(ColumnDescription = "名称")]
    public virtual string Name { get; set; } = string.Empty;

    /// <summary>
    /// Nullable, so an org may have no director.
    /// </summary>
    [SugarColumn(ColumnDescription = "负责人")]
    public virtual long? DirectorId { get; set; }

    [SugarColumn(ColumnDescription = "编码")]
    public virtual string? Code { get; set; }

    [SugarColumn(ColumnDescription = "排序")]
    public virtual int OrderNo { get; set; } = 100;

    [SugarColumn(ColumnDescription = "状态")]
    public virtual bool Status { get; set; } = true;

    [SugarColumn(ColumnDescription = "系统内置")]
    public virtual bool SysFlag { get; set; }

    [SugarColumn(ColumnDescription = "备注")]
    public virtual string? Remark { get; set; }

    /// <summary>
    /// Not a column; it holds child orgs only once code fills it.
    /// </summary>
    [SugarColumn(IsIgnore = true)]
    public virtual List<SysOrg>? Children { get; set; }
}
