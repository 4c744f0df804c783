/*
 * Maps one menu or button node of the menu tree, with its route name, title and permission string;
 * roles get menus through SysRoleMenu rows, and GetRoleMenuIds returns only menus whose Status is
 * true.
 */
namespace OBTARIX.WebSystem.Entitys;

/// <summary>
/// 菜单
/// </summary>
public class SysMenu : EntityBase, ITree<SysMenu>, IStatus, ISysFlag
{
    [SugarColumn(ColumnDescription = "父节点Id")]
    public virtual long ParentId { get; set; }

    [SugarColumn(ColumnDescription = "类型")]
    public virtual MenuTypeEnum Type { get; set; } = MenuTypeEnum.Menu;

    [SugarColumn(ColumnDescription = "路由名称")]
    public virtual string Name { get; set; } = string.Empty;

    [SugarColumn(ColumnDescription = "标题")]
    public virtual string Title { get; set; } = string.Empty;

    [SugarColumn(ColumnDescription = "权限标识")]
    public virtual string? Permission { get; set; }

    [SugarColumn(ColumnDescription = "排序")]
    public virtual int OrderNo { get; set; } = 100;

    [SugarColumn(ColumnDescription = "状态")]
    public virtual bool Status { get; set; } = true;

    [SugarColumn(ColumnDescription = "系统内置")]
    public virtual bool SysFlag { get; set; }

    /// <summary>
    /// Not a column; it holds child menus only after code fills it.
    /// </summary>
    [SugarColumn(IsIgnore = true)]
    public virtual List<SysMenu>? Children { get; set; }
}
