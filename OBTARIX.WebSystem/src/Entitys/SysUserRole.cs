/*
 * Links one user to one role; GetUserRoleIds reads these rows and keeps only those whose Role
 * navigation has Status true.
 */
namespace OBTARIX.WebSystem.Entitys;

/// <summary>
/// 用户角色
/// </summary>
public class SysUserRole : EntityBaseId
{
    [SugarColumn(ColumnDescription = "用户Id")]
    public virtual long UserId { get; set; }

    [SugarColumn(ColumnDescription = "角色Id")]
    public virtual long RoleId { get; set; }

    [Navigate(NavigateType.OneToOne, nameof(RoleId))]
    public virtual SysRole? Role { get; set; }
}
