/*
 * Form model for saving a configuration parameter, carrying its data-permission scope alongside
 * the value.
 */
using OBTARIX.WebCore;

namespace OBTARIX.WebSystem.Controllers;


public class SaveConfigInfo
{
    public long Id { get; set; }

    public virtual string Name { get; set; } = string.Empty;

    public virtual string Code { get; set; } = string.Empty;

    public virtual string Value { get; set; } = string.Empty;

    /// <summary>
    /// New records start enabled unless the caller sends false.
    /// </summary>
    public bool Status { get; set; } = true;
    public virtual string Remark { get; set; } = string.Empty;
    public DataScopeEnum DataScope { get; set; }
}
