/*
 * Paging query model for menus, adding a title filter to keyword and status.
 */
using OBTARIX.WebCore;

namespace OBTARIX.WebSystem.Controllers;

public class SysMenuQueryModel : KeywordAndStatusPaging
{
    /// <summary>
    /// 菜单标题
    /// </summary>
    public string Title { get; set; } = string.Empty;
}
