/*
 * Base record with audit fields and a soft-delete time. SqlSugar fills CreateTime with database
 * time on insert and UpdateTime on update. The create columns are skipped by updates, and the
 * update columns are skipped by inserts. DeleteTime is hidden from JSON responses.
 */
using System.Text.Json.Serialization;
using System;

using SqlSugar;

namespace OBTARIX.WebCore;

public abstract class EntityBase : EntityBaseId, IUserId, ISafeDeleted
{
    /// <summary>
    /// 创建时间
    /// </summary>
    [SugarColumn( IsOnlyIgnoreUpdate = true, InsertServerTime = true, ColumnDescription = "创建时间" )]
    [SplitField]
    public virtual DateTime CreateTime { get; set; }

    /// <summary>
    /// 修改时间
    /// </summary>
    [SugarColumn( IsOnlyIgnoreInsert = true, UpdateServerTime = true, ColumnDescription = "更新时间", IsNullable = true )]
    public virtual DateTime? UpdateTime { get; set; }

    /// <summary>
    /// 创建者ID
    /// </summary>
    [SugarColumn( ColumnDescription = "创建者ID", IsOnlyIgnoreUpdate = true, IsNullable = true )]
    public virtual long? CreateUserId { get; set; }

    /// <summary>
    /// Written only on insert; later updates leave the stored name unchanged, like CreateUserId.
    /// </summary>
    [SugarColumn( ColumnDescription = "创建者姓名", IsOnlyIgnoreUpdate = true, IsNullable = true )]
    public virtual string? CreateUserName { get; set; }

    /// <summary>
    /// 修改者ID
    /// </summary>
    [SugarColumn( ColumnDescription = "修改者ID", IsOnlyIgnoreInsert = true, IsNullable = true )]
    public virtual long? UpdateUserId { get; set; }

    /// <summary>
    /// Left out of inserts, so a new row has no modifier name until its first update writes one.
    /// </summary>
    [SugarColumn( ColumnDescription = "修改者姓名", IsOnlyIgnoreInsert = true, IsNullable = true )]
    public virtual string? UpdateUserName { get; set; }

    /// <summary>
    /// 软删除
    /// </summary>
    [JsonIgnore]
    [SugarColumn( ColumnDescription = "软删除", IsNullable = true )]
    public virtual DateTime? DeleteTime { get; set; }
}
