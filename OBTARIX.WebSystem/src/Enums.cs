/*
 * Defines the enums stored in entity columns, each member carrying a Description with its display
 * text; explicit numbers keep stored values the same if members are reordered.
 */
using System.ComponentModel;

namespace OBTARIX.WebSystem;

/// <summary>
/// 账号类型
/// </summary>
public enum AccountTypeEnum
{
    [Description("普通账号")]
    Normal = 0,

    [Description("超级管理员")]
    SuperAdmin = 1,

    [Description("系统管理员")]
    SysAdmin = 2
}

/// <summary>
/// 菜单类型
/// </summary>
public enum MenuTypeEnum
{
    /// <summary>
    /// Starts at 1, so default(MenuTypeEnum), which is 0, matches no member; SysMenu sets Menu
    /// explicitly.
    /// </summary>
    [Description("菜单")]
    Menu = 1,

    [Description("按钮")]
    Btn = 2
}

/// <summary>
/// 操作类型
/// </summary>
public enum OperationActionEnum
{
    [Description("其他")]
    Other = 0,

    [Description("新增")]
    Add = 1,

    [Description("修改")]
    Update = 2,

    [Description("删除")]
    Delete = 3
}

/// <summary>
/// 安全校验参数的位置
/// </summary>
public enum SafetyBehaviorMode
{
    Header = 0,

    Query = 1
}
