/*
 * Paging request that also carries the result count. Page and PageSize bind from the request, a
 * SqlSugar paged query writes the row count into Total, and Return wraps rows with those values.
 * For example, page 2, size 10 and a count of 35 give PagingResult(2, 10, 35, rows).
 */
using System.Text.Json.Serialization;
using System.Collections.Generic;
using System.ComponentModel;

using SqlSugar;

namespace OBTARIX.WebCore;

public class Paging
{
    [DefaultValue( 1 )]
    public virtual int Page { get; set; } = 1;

    [DefaultValue( 10 )]
    public virtual int PageSize { get; set; } = 10;

    /// <summary>
    /// RefAsync lets an async paging query write the count back into this field. JsonIgnore keeps
    /// it out of request and response JSON.
    /// </summary>
    [JsonIgnore]
    public RefAsync<int> Total = 0;

    public PagingResult<T> Return<T>( List<T> rows )
    {
        return new PagingResult<T>( Page, PageSize, Total.Value, rows );
    }
}

public class PagingResult<T> 
{
    public PagingResult( int page, int pageSize, int total, List<T> rows ) 
    {
        Page = page;
        PageSize = pageSize;
        Total = total;
        Rows = rows;
    }

    public int Page { get; private set; }

    public int PageSize { get; private set; }

    public int Total { get; private set; }

    public List<T> Rows { get; private set; }
}
