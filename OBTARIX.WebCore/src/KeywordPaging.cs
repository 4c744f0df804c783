/*
 * Paging query that adds a keyword, empty by default.
 */
namespace OBTARIX.WebCore;

public class KeywordPaging : Paging
{
    /// <summary>
    /// 关键词
    /// </summary>
    public string Keyword { get; set; } = string.Empty;
}
