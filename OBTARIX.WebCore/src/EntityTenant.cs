using SqlSugar;

namespace OBTARIX.WebCore;

/// <summary>
/// 租户实体，其他主表继承这个实体
/// </summary>
public abstract class EntityTenant : EntityBase, ITenantId
{
    /// <summary>
    /// 租户Id
    /// </summary>
    [SugarColumn( ColumnDescription = "租户Id", IsOnlyIgnoreUpdate = true, IsNullable = true )]
    public virtual long? TenantId { get; set; }
}
