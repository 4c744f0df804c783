/*
 * Replacement of SqlSugar (not served here): how an entity class maps to its SQLite table, and the
 * EF Core context that runs the SQL. Every entity class is its own table named after the class;
 * its columns are the settable properties that are neither ignored nor navigations.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace SqlSugar;

internal sealed class EntityInfo
{
    private static readonly ConcurrentDictionary<Type, EntityInfo> Cache = new();

    public Type Type { get; private init; } = null!;
    /// <summary>
    /// The table name is always the class name here, whereas SqlSugar also lets a SugarTable
    /// attribute give a table another name, which this stub has no way to express.
    /// </summary>
    public string Table => Type.Name;
    public List<EntityColumnInfo> Columns { get; } = [];
    public EntityColumnInfo Key => Columns.First(c => c.IsPrimarykey);
    public Dictionary<string, Navigate> Navs { get; } = [];

    public static EntityInfo Get(Type type) => Cache.GetOrAdd(type, t =>
    {
        var info = new EntityInfo { Type = t };
        foreach (var p in t.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (p.GetCustomAttribute<Navigate>() is { } nav) { info.Navs[p.Name] = nav; continue; }
            var attr = p.GetCustomAttribute<SugarColumn>() ?? new SugarColumn();
            if (attr.IsIgnore || !p.CanWrite || p.GetIndexParameters().Length > 0) continue;
            if (!attr.IsJson && !IsScalar(p.PropertyType)) continue;
            info.Columns.Add(new EntityColumnInfo { PropertyInfo = p, IsPrimarykey = attr.IsPrimaryKey, IsNullable = attr.IsNullable, Attr = attr });
        }
        return info;
    });

    private static bool IsScalar(Type t)
    {
        t = Nullable.GetUnderlyingType(t) ?? t;
        return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime) || t == typeof(Guid) || t == typeof(byte[]);
    }

    public static string SqlType(EntityColumnInfo c)
    {
        var t = Nullable.GetUnderlyingType(c.PropertyInfo.PropertyType) ?? c.PropertyInfo.PropertyType;
        if (c.Attr.IsJson || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime) || t == typeof(Guid)) return "TEXT";
        if (t == typeof(double) || t == typeof(float)) return "REAL";
        return t == typeof(byte[]) ? "BLOB" : "INTEGER";
    }

    /// <summary>The value as it is written to its column.</summary>
    public static object ToDb(EntityColumnInfo c, object? value) => value switch
    {
        null => DBNull.Value,
        _ when c.Attr.IsJson => JsonSerializer.Serialize(value),
        Enum e => Convert.ToInt64(e),
        _ => value
    };
}

/// <summary>Entity types known to the EF model; the model is rebuilt when one is added.</summary>
internal static class EntityRegistry
{
    private static readonly object Gate = new();
    private static volatile HashSet<Type> types = [];
    public static int Version { get; private set; }
    public static (Type[] Types, int Version) Snapshot() { lock (Gate) return ([.. types], Version); }

    public static void Register(params Type[] added)
    {
        // The published set is never changed, only replaced, so it may be read without the lock.
        if (added.All(types.Contains)) return;
        lock (Gate)
        {
            var next = new HashSet<Type>(types);
            var todo = new Stack<Type>(added);
            while (todo.Count > 0)
            {
                var t = todo.Pop();
                if (!next.Add(t)) continue;
                foreach (var (name, nav) in EntityInfo.Get(t).Navs)
                {
                    var pt = t.GetProperty(name)!.PropertyType;
                    todo.Push(nav.MappingType == null ? pt : pt.GetGenericArguments()[0]);
                    if (nav.MappingType != null) todo.Push(nav.MappingType);
                }
            }
            if (next.Count == types.Count) return;
            types = next;
            Version++;
        }
    }
}

internal sealed class JsonValueConverter<T>() : ValueConverter<T, string>(
    v => JsonSerializer.Serialize(v, (JsonSerializerOptions?)null),
    s => JsonSerializer.Deserialize<T>(s, (JsonSerializerOptions?)null)!);

internal sealed class SugarContext : DbContext
{
    private readonly Type[] types;
    public int Version { get; }
    public SqlSugarClient Client { get; }

    public SugarContext(SqlSugarClient client, DbConnection connection) : base(new DbContextOptionsBuilder()
        .UseSqlite(connection)
        .UseQueryTrackingBehavior(QueryTrackingBehavior.NoTracking)
        .AddInterceptors(SugarInterceptor.Instance)
        .ReplaceService<IModelCacheKeyFactory, SugarModelKey>()
        .Options)
    {
        Client = client;
        (types, Version) = EntityRegistry.Snapshot();
    }

    protected override void OnModelCreating(ModelBuilder mb)
    {
        foreach (var t in types)
        {
            var info = EntityInfo.Get(t);
            var b = mb.Entity(t);
            b.ToTable(info.Table);
            b.HasBaseType((Type?)null);
            b.HasKey(info.Key.PropertyName);
            foreach (var p in t.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                if (!info.Columns.Any(c => c.PropertyInfo.Name == p.Name)) b.Ignore(p.Name);
            foreach (var c in info.Columns)
            {
                var pb = b.Property(c.PropertyInfo.PropertyType, c.PropertyName);
                if (!c.PropertyInfo.PropertyType.IsValueType) pb.IsRequired(c.IsPrimarykey);
                if (c.Attr.IsJson)
                    pb.HasConversion((ValueConverter)Activator.CreateInstance(typeof(JsonValueConverter<>).MakeGenericType(c.PropertyInfo.PropertyType))!);
            }
        }
    }

    public IQueryable SetOf(Type t) =>
        (IQueryable)typeof(DbContext).GetMethod(nameof(Set), Type.EmptyTypes)!.MakeGenericMethod(t).Invoke(this, null)!;

    /// <summary>Rows of t whose property name holds one of the keys.</summary>
    public List<object> ByKeys(Type t, string name, IEnumerable<object?> keys, bool filtered = true)
    {
        var prop = t.GetProperty(name)!;
        var values = keys.Where(k => k != null).Distinct().ToList();
        if (values.Count == 0) return [];
        var array = Array.CreateInstance(prop.PropertyType, values.Count);
        for (var i = 0; i < values.Count; i++) array.SetValue(values[i], i);
        var e = Expression.Parameter(t, "e");
        var body = Expression.Call(typeof(Enumerable), nameof(Enumerable.Contains), [prop.PropertyType], QueryableOps.Parameter(array, array.GetType()), Expression.Property(e, prop));
        var q = filtered ? Client.Filtered(this, t, false, []) : SetOf(t);
        return QueryableOps.Where(q, Expression.Lambda(body, e)).Cast<object>().ToList();
    }
}

internal sealed class SugarModelKey : IModelCacheKeyFactory
{
    public object Create(DbContext context, bool designTime) => (context.GetType(), ((SugarContext)context).Version, designTime);
}

internal static class QueryableOps
{
    public static IQueryable Where(IQueryable q, LambdaExpression predicate) =>
        q.Provider.CreateQuery(Expression.Call(typeof(Queryable), nameof(Queryable.Where), [q.ElementType], q.Expression, Expression.Quote(predicate)));

    /// <summary>A value that EF Core sends as a SQL parameter rather than writing it into the SQL.</summary>
    public static Expression Parameter(object? value, Type type) =>
        Expression.Convert(Expression.Field(Expression.Constant(new StrongBox<object?>(value)), nameof(StrongBox<object?>.Value)), type);

    public static Expression StripConvert(Expression e)
    {
        while (e is UnaryExpression { NodeType: ExpressionType.Convert or ExpressionType.TypeAs } u) e = u.Operand;
        return e;
    }

    /// <summary>Member names from the parameter outwards: t => t.User.SysOrg gives User, SysOrg.</summary>
    public static string[] MemberPath(LambdaExpression lambda)
    {
        var names = new List<string>();
        var e = StripConvert(lambda.Body);
        while (e is MemberExpression m) { names.Insert(0, m.Member.Name); e = StripConvert(m.Expression!); }
        return [.. names];
    }

    public static IList NewList(Type listType) => (IList)Activator.CreateInstance(listType.IsInterface ? typeof(List<>).MakeGenericType(listType.GetGenericArguments()) : listType)!;
}

/// <summary>Hands each command's SQL and parameters to the client's Aop log and error events.</summary>
internal sealed class SugarInterceptor : DbCommandInterceptor
{
    public static readonly SugarInterceptor Instance = new();

    private static void Before(DbCommand cmd, CommandEventData data) => (data.Context as SugarContext)?.Client.LogExecuting(cmd);
    private static void After(DbCommand cmd, CommandExecutedEventData data) => (data.Context as SugarContext)?.Client.LogExecuted(cmd, data.Duration);

    public override InterceptionResult<DbDataReader> ReaderExecuting(DbCommand c, CommandEventData d, InterceptionResult<DbDataReader> r) { Before(c, d); return r; }
    public override ValueTask<InterceptionResult<DbDataReader>> ReaderExecutingAsync(DbCommand c, CommandEventData d, InterceptionResult<DbDataReader> r, CancellationToken t = default) { Before(c, d); return ValueTask.FromResult(r); }
    public override InterceptionResult<int> NonQueryExecuting(DbCommand c, CommandEventData d, InterceptionResult<int> r) { Before(c, d); return r; }
    public override ValueTask<InterceptionResult<int>> NonQueryExecutingAsync(DbCommand c, CommandEventData d, InterceptionResult<int> r, CancellationToken t = default) { Before(c, d); return ValueTask.FromResult(r); }
    public override InterceptionResult<object> ScalarExecuting(DbCommand c, CommandEventData d, InterceptionResult<object> r) { Before(c, d); return r; }
    public override DbDataReader ReaderExecuted(DbCommand c, CommandExecutedEventData d, DbDataReader r) { After(c, d); return r; }
    public override ValueTask<DbDataReader> ReaderExecutedAsync(DbCommand c, CommandExecutedEventData d, DbDataReader r, CancellationToken t = default) { After(c, d); return ValueTask.FromResult(r); }
    public override int NonQueryExecuted(DbCommand c, CommandExecutedEventData d, int r) { After(c, d); return r; }
    public override ValueTask<int> NonQueryExecutedAsync(DbCommand c, CommandExecutedEventData d, int r, CancellationToken t = default) { After(c, d); return ValueTask.FromResult(r); }
    public override object? ScalarExecuted(DbCommand c, CommandExecutedEventData d, object? r) { After(c, d); return r; }
    public override void CommandFailed(DbCommand c, CommandErrorEventData d) => (d.Context as SugarContext)?.Client.LogError(c, d.Exception);
    public override Task CommandFailedAsync(DbCommand c, CommandErrorEventData d, CancellationToken t = default) { CommandFailed(c, d); return Task.CompletedTask; }
}
