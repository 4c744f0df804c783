/*
 * Maps one login identity of a user, an identifier with its credential and salt, linked to its
 * SysUser through UserId.
 */
namespace OBTARIX.WebSystem.Entitys;

/// <summary>
/// 登录身份
/// </summary>
public class SysIdentity : EntityBase
{
    [SugarColumn(ColumnDescription = "用户Id")]
    public virtual long UserId { get; set; }

    /// <summary>
    /// DuplicatePhone compares this column to a phone number, so a phone number can serve as the
    /// identifier.
    /// </summary>
    [SugarColumn(ColumnDescription = "登录标识")]
    public virtual string Identifier { get; set; } = string.Empty;

    [SugarColumn(ColumnDescription = "凭据")]
    public virtual string Credential { get; set; } = string.Empty;

    [SugarColumn(ColumnDescription = "盐")]
    public virtual string Salt { get; set; } = string.Empty;

    /// <summary>
    /// Declared non-nullable but initialised to null, so it stays null unless the query loads this
    /// navigation.
    /// </summary>
    [Navigate(NavigateType.OneToOne, nameof(UserId))]
    public virtual SysUser User { get; set; } = null!;
}
