/*
 * Id-only base that adds a nullable tenant id, set on insert and skipped by updates.
 */
using SqlSugar;

namespace OBTARIX.WebCore;

/// <summary>
/// 实体基类（租户）
/// </summary>
public abstract class EntityTenantId : EntityBaseId, ITenantId
{
    [SugarColumn( IsOnlyIgnoreUpdate = true, ColumnDescription = "租户Id", IsNullable = true )]
    public virtual long? TenantId { get; set; }
}
