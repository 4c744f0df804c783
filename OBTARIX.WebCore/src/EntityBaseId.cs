/*
 * Base for records keyed by a long primary key column named Id.
 */
using SqlSugar;

namespace OBTARIX.WebCore;

public abstract class EntityBaseId : IEntity
{
    /// <summary>
    /// 主键
    /// </summary>
    [SugarColumn( IsPrimaryKey = true, ColumnDescription = "主键" )]
    public virtual long Id { get; set; }
}
