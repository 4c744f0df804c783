/*
 * Maps one tenant; UserId names its administrator, loaded through the User navigation, and new
 * tenants start enabled.
 */
namespace OBTARIX.WebSystem.Entitys;

/// <summary>
/// 租户
/// </summary>
public class SysTenant : EntityBase, IStatus
{
    [SugarColumn(ColumnDescription = "租户管理员Id")]
    public virtual long UserId { get; set; }

    [SugarColumn(ColumnDescription = "状态")]
    public virtual bool Status { get; set; } = true;

    [SugarColumn(ColumnDescription = "备注")]
    public virtual string? Remark { get; set; }

    [Navigate(NavigateType.OneToOne, nameof(UserId))]
    public virtual SysUser? User { get; set; }
}
