/*
 * Maps one per-tenant role; users get roles through SysUserRole rows and menus through SysRoleMenu
 * rows.
 */
namespace OBTARIX.WebSystem.Entitys;

/// <summary>
/// 角色
/// </summary>
public class SysRole : EntityTenant, IStatus, ISysFlag
{
    /// <summary>
    /// Nullable, so a role may have no code.
    /// </summary>
    [SugarColumn(ColumnDescription = "编码")]
    public virtual string? Code { get; set; }

    [SugarColumn(ColumnDescription = "名称")]
    public virtual string Name { get; set; } = string.Empty;

    [SugarColumn(ColumnDescription = "数据范围")]
    public virtual DataScopeEnum DataScope { get; set; }

    /// <summary>
    /// 自定义数据权限(SysDataScope的Id集合)
    /// </summary>
    [SugarColumn(ColumnDescription = "自定义数据权限", IsJson = true)]
    public virtual List<long>? Permissions { get; set; }

    [SugarColumn(ColumnDescription = "系统内置")]
    public virtual bool SysFlag { get; set; }

    [SugarColumn(ColumnDescription = "禁止修改")]
    public virtual bool Disabled { get; set; }

    /// <summary>
    /// Roles start enabled; a disabled role drops out of a user's role list from GetUserRoleIds
    /// once that user's cached list expires, within 30 seconds.
    /// </summary>
    [SugarColumn(ColumnDescription = "状态")]
    public virtual bool Status { get; set; } = true;

    [SugarColumn(ColumnDescription = "备注")]
    public virtual string? Remark { get; set; }
}
