/*
 * Database settings from the "Db" section. They hold connection strings keyed by database type
 * next to the chosen type, and default to a local Sqlite file. They also carry the machine id,
 * datacenter id and start time for snowflake ids.
 */
using System;
using System.Collections.Generic;

using SqlSugar;

namespace OBTARIX.WebCore;

/// <summary>
/// The default dictionary holds only a Sqlite entry, so any other ConnectionDbType has no
/// connection string unless configuration adds one.
/// </summary>
[ConfigSectionName( "DbConfig", true )]
public class DbConfig
{
    #region 数据库连接

    /// <summary>
    /// 连接类型
    /// </summary>
    public DbType ConnectionDbType { get; set; } = DbType.Sqlite;

    /// <summary>
    /// 连接字符串
    /// </summary>
    public Dictionary<DbType, string> ConnectionStrings { get; set; } = new()
    {
        { DbType.Sqlite, "DataSource=sqlsugar-dev.db" }
    };

    public bool EnableConsoleSql { get; set; } = true;

    #endregion

    public bool AutoMigrate { get; set; }

    /// <summary>
    /// 表示该节点在雪花算法中的机器标识。每台服务器都应有不同的 WorkId（最大通常为 1023，10位）
    /// </summary>
    public int WorkId { get; set; } = 1;

    /// <summary>
    /// 雪花 ids 机房id
    /// </summary>
    public int DatacenterId { get; set; } = 1;

    /// <summary>
    /// 雪花 ids 起始时间
    /// </summary>
    public DateTime EpochTime { get; set; } = new DateTime( 2020, 1, 1, 0, 0, 0, DateTimeKind.Utc );
}
