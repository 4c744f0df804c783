/*
 * Maps one per-tenant user with profile fields, account type, organisation and roles; login
 * credentials live in SysIdentity rows and role links in SysUserRole rows.
 */
namespace OBTARIX.WebSystem.Entitys;

/// <summary>
/// 用户
/// </summary>
public class SysUser : EntityTenant, IStatus
{
    [SugarColumn(ColumnDescription = "姓名")]
    public virtual string Name { get; set; } = string.Empty;

    [SugarColumn(ColumnDescription = "头像")]
    public virtual string? Avatar { get; set; }

    [SugarColumn(ColumnDescription = "编号")]
    public virtual string? SerialNumber { get; set; }

    [SugarColumn(ColumnDescription = "性别")]
    public virtual string? Sex { get; set; }

    /// <summary>
    /// DuplicatePhone checks this column along with SysIdentity.Identifier when deciding whether a
    /// phone number is taken.
    /// </summary>
    [SugarColumn(ColumnDescription = "手机号")]
    public virtual string? Phone { get; set; }

    [SugarColumn(ColumnDescription = "备注")]
    public virtual string? Remark { get; set; }

    [SugarColumn(ColumnDescription = "账号类型")]
    public virtual AccountTypeEnum AccountType { get; set; }

    [SugarColumn(ColumnDescription = "机构Id")]
    public virtual long? OrgId { get; set; }

    [SugarColumn(ColumnDescription = "状态")]
    public virtual bool Status { get; set; } = true;

    [Navigate(NavigateType.OneToOne, nameof(OrgId))]
    public virtual SysOrg? SysOrg { get; set; }

    /// <summary>
    /// Many-to-many through SysUserRole: rows whose UserId matches this user supply a RoleId for
    /// each SysRole.
    /// </summary>
    [Navigate(typeof(SysUserRole), nameof(SysUserRole.UserId), nameof(SysUserRole.RoleId))]
    public virtual List<SysRole>? SysRoles { get; set; }
}
