/*
 * Paging query that adds a nullable status.
 */
namespace OBTARIX.WebCore;

public class StatusPaging : Paging
{
    /// <summary>
    /// 状态
    /// </summary>
    public bool? Status { get; set; }
}
