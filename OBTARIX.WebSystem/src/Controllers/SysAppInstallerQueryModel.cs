/*
 * Paging query model for app installers, adding an exact application code to keyword and status.
 */
using OBTARIX.WebCore;

namespace OBTARIX.WebSystem.Controllers;

public class SysAppInstallerQueryModel : KeywordAndStatusPaging
{
    /// <summary>
    /// 应用编号
    /// </summary>
    public string Code { get; set; } = string.Empty;
}
