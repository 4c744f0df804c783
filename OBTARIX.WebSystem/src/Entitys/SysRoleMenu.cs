/*
 * Links one role to one menu; GetRoleMenuIds reads these rows and keeps only those whose Menu
 * navigation has Status true.
 */
namespace OBTARIX.WebSystem.Entitys;

/// <summary>
/// 角色菜单
/// </summary>
public class SysRoleMenu : EntityBaseId
{
    [SugarColumn(ColumnDescription = "角色Id")]
    public virtual long RoleId { get; set; }

    [SugarColumn(ColumnDescription = "菜单Id")]
    public virtual long MenuId { get; set; }

    [Navigate(NavigateType.OneToOne, nameof(MenuId))]
    public virtual SysMenu? Menu { get; set; }
}
