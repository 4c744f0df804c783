/*
 * Replacement of SqlSugar (not served here): the setup types, mapping attributes and small helpers
 * the project calls, written from its callers. The work is handed to EF Core over SQLite.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;

namespace SqlSugar;

/// <summary>
/// Only Sqlite is defined here, whereas SqlSugar's DbType names many databases, so code naming any
/// other one does not compile against this stub.
/// </summary>
public enum DbType { Sqlite }

public enum OrderByType { Asc, Desc }

public enum NavigateType { OneToOne, ManyToMany }

public enum SplitType { Day, Week, Month, Season, Year }

public enum DataFilterType { InsertByObject, UpdateByObject }

public class ConnectionConfig
{
    public DbType DbType { get; set; }
    public string ConnectionString { get; set; } = string.Empty;
    public bool IsAutoCloseConnection { get; set; }
    public ConfigureExternalServices? ConfigureExternalServices { get; set; }
}

public class ConfigureExternalServices
{
    /// <summary>Called for each column before its table is created or extended.</summary>
    public Action<PropertyInfo, EntityColumnInfo>? EntityService { get; set; }
}

public class EntityColumnInfo
{
    public PropertyInfo PropertyInfo { get; set; } = null!;
    public string PropertyName => PropertyInfo.Name;
    public bool IsPrimarykey { get; set; }
    public bool IsNullable { get; set; }
    internal SugarColumn Attr { get; set; } = new();
}

[AttributeUsage(AttributeTargets.Property)]
public class SugarColumn : Attribute
{
    public bool IsPrimaryKey { get; set; }
    public bool IsNullable { get; set; }
    public bool IsIgnore { get; set; }
    public bool IsJson { get; set; }
    public bool IsOnlyIgnoreInsert { get; set; }
    public bool IsOnlyIgnoreUpdate { get; set; }
    public bool InsertServerTime { get; set; }
    public bool UpdateServerTime { get; set; }
    public string? ColumnDescription { get; set; }
}

/// <summary>The time column a split table is split by; here every split table is one table.</summary>
[AttributeUsage(AttributeTargets.Property)]
public class SplitFieldAttribute : Attribute { }

[AttributeUsage(AttributeTargets.Class)]
public class SplitTableAttribute(SplitType splitType) : Attribute
{
    public SplitType SplitType { get; } = splitType;
}

/// <summary>
/// One-to-one: Name is the entity's own key property holding the related row's primary key.
/// Many-to-many: MappingType rows link this entity (Name) to the related one (BName).
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class Navigate : Attribute
{
    public Navigate(NavigateType type, string name) { NavigateType = type; Name = name; }

    public Navigate(Type mappingType, string aName, string bName)
    {
        NavigateType = NavigateType.ManyToMany; MappingType = mappingType; Name = aName; BName = bName;
    }

    public NavigateType NavigateType { get; }
    public string Name { get; }
    public string? BName { get; }
    public Type? MappingType { get; }
}

public static class StaticConfig
{
    /// <summary>Set by the host; string filters are parsed with Dynamic LINQ's DynamicExpressionParser.</summary>
    public static Type? DynamicExpressionParserType { get; set; }
}

public class RefAsync<T>
{
    public RefAsync() { }
    public RefAsync(T value) { Value = value; }
    public T Value { get; set; } = default!;
    public static implicit operator RefAsync<T>(T value) => new(value);
    public static implicit operator T(RefAsync<T> value) => value.Value;
    public override string? ToString() => Value?.ToString();
}

public class SugarParameter(string name, object? value)
{
    public string ParameterName { get; set; } = name;
    public object? Value { get; set; } = value;
}

public class SqlSugarException(string message, string sql, object parametres, Exception? inner = null) : Exception(message, inner)
{
    public string Sql { get; } = sql;
    public object Parametres { get; } = parametres;
}

public class DataFilterModel
{
    public DataFilterType OperationType { get; internal set; }
    public EntityColumnInfo EntityColumnInfo { get; internal set; } = null!;
    public string PropertyName => EntityColumnInfo.PropertyName;
    public object EntityValue { get; internal set; } = null!;
    public void SetValue(object? value) => EntityColumnInfo.PropertyInfo.SetValue(EntityValue, value);
}

/// <summary>Where the last command was issued from: the first frame outside this library.</summary>
public class StackTraceInfo
{
    public string? FirstFileName { get; private set; }
    public int FirstLine { get; private set; }
    public string? FirstMethodName { get; private set; }

    internal static StackTraceInfo Capture()
    {
        var own = typeof(StackTraceInfo).Assembly;
        var frame = new StackTrace(true).GetFrames().FirstOrDefault(f =>
        {
            var asm = f.GetMethod()?.DeclaringType?.Assembly;
            var name = asm?.GetName().Name ?? "";
            return asm != own && !name.StartsWith("System") && !name.StartsWith("Microsoft");
        });
        return new StackTraceInfo
        {
            FirstFileName = frame?.GetFileName(),
            FirstLine = frame?.GetFileLineNumber() ?? 0,
            FirstMethodName = frame?.GetMethod()?.Name
        };
    }
}

public sealed class SnowFlakeSingle
{
    public static readonly SnowFlakeSingle Instance = new();
    private static readonly DateTime Epoch = new(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private readonly object gate = new();
    private long lastMs = -1, sequence;

    public long NextId()
    {
        lock (gate)
        {
            var ms = (long)(DateTime.UtcNow - Epoch).TotalMilliseconds;
            if (ms <= lastMs)
            {
                ms = lastMs;
                sequence = (sequence + 1) & 0xFFF;
                if (sequence == 0) ms = ++lastMs;
            }
            else sequence = 0;
            lastMs = ms;
            // The bits between the sequence and the time are fixed at 1 in this stub, whereas
            // SqlSugar lets the host set a worker id through SnowFlakeSingle.WorkId.
            return (ms << 22) | (1L << 12) | sequence;
        }
    }
}

public class Utilities
{
    public string SerializeObject(object value) => JsonSerializer.Serialize(value);
}

public static class UtilMethods
{
    /// <summary>The SQL with the parameter values written in, for logs only.</summary>
    public static string GetSqlString(DbType dbType, string sql, SugarParameter[]? pars)
    {
        foreach (var p in (pars ?? []).OrderByDescending(p => p.ParameterName.Length))
        {
            var v = p.Value switch
            {
                null or DBNull => "NULL",
                string or DateTime => $"'{p.Value.ToString()!.Replace("'", "''")}'",
                bool b => b ? "1" : "0",
                _ => Convert.ToString(p.Value, System.Globalization.CultureInfo.InvariantCulture)
            };
            sql = sql.Replace(p.ParameterName, v);
        }
        return sql;
    }
}
