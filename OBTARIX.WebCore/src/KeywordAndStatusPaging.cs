/*
 * Paging query with a keyword that defaults to empty and a status that stays null when not
 * supplied.
 */
namespace OBTARIX.WebCore;

public class KeywordAndStatusPaging :  Paging
{
    /// <summary>
    /// 关键词
    /// </summary>
    public string Keyword { get; set; } = string.Empty;

    /// <summary>
    /// 状态
    /// </summary>
    public bool? Status { get; set; }
}
