using SqlSugar;

namespace OBTARIX.WebCore;

/// <summary>
/// 数据范围实体，其他主表继承这个实体
/// </summary>
public abstract class EntityBaseData : EntityBase, IDataScope, IOrgId, IUserId
{
    /// <summary>
    /// 创建者部门Id
    /// </summary>
    [SugarColumn( ColumnDescription = "创建者部门Id", IsOnlyIgnoreUpdate = true, IsNullable = true )]
    public virtual long? CreateOrgId { get; set; }

    /// <summary>
    /// 创建者部门名称
    /// </summary>
    [SugarColumn( ColumnDescription = "创建者部门名称", IsOnlyIgnoreUpdate = true, IsNullable = true )]
    public virtual string? CreateOrgName { get; set; }
}
