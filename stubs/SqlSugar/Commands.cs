/*
 * Replacement of SqlSugar (not served here): inserts, updates, deletes and insert-or-update as the
 * project calls them. Each row becomes one parameterised INSERT, UPDATE or DELETE by primary key,
 * after Aop.DataExecuting has seen each of its columns.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;

namespace SqlSugar;

public interface IInsertable<T>
{
    int ExecuteCommand();
    Task<int> ExecuteCommandAsync();
}

public interface IUpdateable<T>
{
    IUpdateable<T> IgnoreColumns(Expression<Func<T, object>> columns);
    IUpdateable<T> IgnoreNullColumns();
    int ExecuteCommand();
    Task<int> ExecuteCommandAsync();
}

public interface IDeleteable<T>
{
    IDeleteable<T> Where(Expression<Func<T, bool>> predicate);
    int ExecuteCommand();
    Task<int> ExecuteCommandAsync();
}

public interface IStorageable<T>
{
    StorageableResult<T> ToStorage();
    int ExecuteCommand();
    Task<int> ExecuteCommandAsync();
}

public class StorageableResult<T>(IInsertable<T> insertable, IUpdateable<T> updateable)
{
    /// <summary>The rows whose key is not stored yet.</summary>
    public IInsertable<T> AsInsertable { get; } = insertable;
    /// <summary>The rows whose key is stored.</summary>
    public IUpdateable<T> AsUpdateable { get; } = updateable;
}

internal static class Writer
{
    /// <summary>Shows each column to Aop.DataExecuting, then reads the values to write.</summary>
    public static List<object> Values(SqlSugarClient client, DataFilterType type, object row, IEnumerable<EntityColumnInfo> columns)
    {
        var info = EntityInfo.Get(row.GetType());
        foreach (var c in info.Columns)
            client.Aop.DataExecuting?.Invoke(c.PropertyInfo.GetValue(row), new DataFilterModel { OperationType = type, EntityColumnInfo = c, EntityValue = row });
        // Server-time columns get the application's local clock here, unlike SqlSugar, which has
        // the database supply its own current time.
        return columns.Select(c =>
            (c.Attr.InsertServerTime && type == DataFilterType.InsertByObject) || (c.Attr.UpdateServerTime && type == DataFilterType.UpdateByObject)
                ? DateTime.Now
                : EntityInfo.ToDb(c, c.PropertyInfo.GetValue(row))).ToList();
    }

    public static int Insert(SqlSugarClient client, SugarContext ctx, object row)
    {
        var info = EntityInfo.Get(row.GetType());
        var columns = info.Columns.Where(c => !c.Attr.IsOnlyIgnoreInsert).ToList();
        var values = Values(client, DataFilterType.InsertByObject, row, columns);
        var sql = $"INSERT INTO \"{info.Table}\" ({string.Join(", ", columns.Select(c => $"\"{c.PropertyName}\""))}) VALUES ({string.Join(", ", columns.Select((c, i) => "@p" + i))})";
        return client.Execute(ctx, sql, values);
    }

    /// <summary>The primary keys among keys that are stored.</summary>
    public static HashSet<object> StoredKeys(SugarContext ctx, Type type, IEnumerable<object?> keys)
    {
        var key = EntityInfo.Get(type).Key.PropertyInfo;
        return ctx.ByKeys(type, key.Name, keys, false).Select(r => key.GetValue(r)!).ToHashSet();
    }
}

public sealed class Insertable<T>(SqlSugarClient client, List<T> rows) : IInsertable<T> where T : class, new()
{
    public int ExecuteCommand()
    {
        if (rows.Count == 0) return 0;
        EntityRegistry.Register(typeof(T));
        return client.Use(ctx => rows.Sum(r => Writer.Insert(client, ctx, r)));
    }

    /// <summary>
    /// Runs the insert synchronously and wraps the count in a completed task, as do the other
    /// ExecuteCommandAsync methods here and ExecuteReturnEntityAsync, unlike SqlSugar's
    /// asynchronous versions.
    /// </summary>
    public Task<int> ExecuteCommandAsync() => Task.FromResult(ExecuteCommand());
}

public sealed class Updateable<T>(SqlSugarClient client, List<T> rows) : IUpdateable<T> where T : class, new()
{
    private readonly HashSet<string> ignored = [];
    private bool ignoreNull;

    /// <summary>One member (t => t.SysFlag) or several (t => new { t.A, t.B }).</summary>
    public IUpdateable<T> IgnoreColumns(Expression<Func<T, object>> columns)
    {
        var body = QueryableOps.StripConvert(columns.Body);
        if (body is NewExpression n) ignored.UnionWith(n.Members!.Select(m => m.Name));
        else if (body is MemberExpression m) ignored.Add(m.Member.Name);
        return this;
    }

    public IUpdateable<T> IgnoreNullColumns() { ignoreNull = true; return this; }

    public int ExecuteCommand()
    {
        if (rows.Count == 0) return 0;
        EntityRegistry.Register(typeof(T));
        var info = EntityInfo.Get(typeof(T));
        return client.Use(ctx => rows.Sum(row =>
        {
            var columns = info.Columns.Where(c => !c.IsPrimarykey && !c.Attr.IsOnlyIgnoreUpdate && !ignored.Contains(c.PropertyName)).ToList();
            var values = Writer.Values(client, DataFilterType.UpdateByObject, row, columns);
            for (var i = columns.Count - 1; i >= 0; i--)
                if (ignoreNull && values[i] == DBNull.Value) { columns.RemoveAt(i); values.RemoveAt(i); }
            if (columns.Count == 0) return 0;
            values.Add(info.Key.PropertyInfo.GetValue(row)!);
            var sql = $"UPDATE \"{info.Table}\" SET {string.Join(", ", columns.Select((c, i) => $"\"{c.PropertyName}\" = @p{i}"))} WHERE \"{info.Key.PropertyName}\" = @p{columns.Count}";
            return client.Execute(ctx, sql, values);
        }));
    }

    public Task<int> ExecuteCommandAsync() => Task.FromResult(ExecuteCommand());
}

internal sealed class Deleteable<T>(SqlSugarClient client, List<T>? rows) : IDeleteable<T> where T : class, new()
{
    private readonly List<Expression<Func<T, bool>>> wheres = [];

    public IDeleteable<T> Where(Expression<Func<T, bool>> predicate) { wheres.Add(predicate); return this; }

    public int ExecuteCommand()
    {
        EntityRegistry.Register(typeof(T));
        var info = EntityInfo.Get(typeof(T));
        return client.Use(ctx =>
        {
            if (rows != null)
                return rows.Sum(r => client.Execute(ctx, $"DELETE FROM \"{info.Table}\" WHERE \"{info.Key.PropertyName}\" = @p0", [info.Key.PropertyInfo.GetValue(r)!]));
            IQueryable<T> q = ctx.Set<T>();
            foreach (var w in wheres) q = q.Where((Expression<Func<T, bool>>)new NavRewriter(ctx).Visit(w));
            return q.ExecuteDelete();
        });
    }

    public Task<int> ExecuteCommandAsync() => Task.FromResult(ExecuteCommand());
}

public sealed class Storageable<T>(SqlSugarClient client, List<T> rows) : IStorageable<T> where T : class, new()
{
    public StorageableResult<T> ToStorage()
    {
        EntityRegistry.Register(typeof(T));
        var key = EntityInfo.Get(typeof(T)).Key.PropertyInfo;
        var stored = client.Use(ctx => Writer.StoredKeys(ctx, typeof(T), rows.Select(key.GetValue)));
        var (update, insert) = (rows.Where(r => stored.Contains(key.GetValue(r)!)).ToList(), rows.Where(r => !stored.Contains(key.GetValue(r)!)).ToList());
        return new StorageableResult<T>(new Insertable<T>(client, insert), new Updateable<T>(client, update));
    }

    public int ExecuteCommand()
    {
        var storage = ToStorage();
        return storage.AsInsertable.ExecuteCommand() + storage.AsUpdateable.ExecuteCommand();
    }

    public Task<int> ExecuteCommandAsync() => Task.FromResult(ExecuteCommand());
}

/// <summary>Inserts the related one-to-one rows first and sets the entity's key to them.</summary>
public class InsertNavProvider<T>(SqlSugarClient client, T root) where T : class, new()
{
    private readonly List<string> navs = [];

    public InsertNavProvider<T> Include<TNav>(Expression<Func<T, TNav>> navigation)
    {
        navs.Add(QueryableOps.MemberPath(navigation)[0]);
        return this;
    }

    public T ExecuteReturnEntity()
    {
        EntityRegistry.Register(typeof(T));
        client.Use(ctx =>
        {
            foreach (var name in navs)
            {
                var nav = EntityInfo.Get(typeof(T)).Navs[name];
                if (typeof(T).GetProperty(name)!.GetValue(root) is not { } related) continue;
                Writer.Insert(client, ctx, related);
                typeof(T).GetProperty(nav.Name)!.SetValue(root, EntityInfo.Get(related.GetType()).Key.PropertyInfo.GetValue(related));
            }
            return Writer.Insert(client, ctx, root);
        });
        return root;
    }

    public Task<T> ExecuteReturnEntityAsync() => Task.FromResult(ExecuteReturnEntity());
}
