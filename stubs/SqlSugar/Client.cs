/*
 * Replacement of SqlSugar (not served here): the client, the per-async-flow scope, transactions,
 * events, query filters and table creation, as the project calls them. Connections are opened per
 * command and closed after it, except while a transaction is open.
 */
using System.Data.Common;
using System.Linq.Expressions;
using System.Linq.Dynamic.Core;
using System.Reflection;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace SqlSugar;

public interface ISqlSugarClient
{
    ConnectionConfig CurrentConnectionConfig { get; }
    AdoProvider Ado { get; }
    AopProvider Aop { get; }
    QueryFilterProvider QueryFilter { get; }
    CodeFirstProvider CodeFirst { get; }
    DbMaintenanceProvider DbMaintenance { get; }
    Utilities Utilities { get; }
    ISugarQueryable<T> Queryable<T>() where T : class, new();
    IInsertable<T> Insertable<T>(T entity) where T : class, new();
    IInsertable<T> Insertable<T>(List<T> entities) where T : class, new();
    IInsertable<T> Insertable<T>(T[] entities) where T : class, new();
    IUpdateable<T> Updateable<T>(T entity) where T : class, new();
    IUpdateable<T> Updateable<T>(List<T> entities) where T : class, new();
    IUpdateable<T> Updateable<T>(T[] entities) where T : class, new();
    IDeleteable<T> Deleteable<T>() where T : class, new();
    IDeleteable<T> Deleteable<T>(T entity) where T : class, new();
    IDeleteable<T> Deleteable<T>(Expression<Func<T, bool>> predicate) where T : class, new();
    IStorageable<T> Storageable<T>(T entity) where T : class, new();
    IStorageable<T> Storageable<T>(List<T> entities) where T : class, new();
    IStorageable<T> Storageable<T>(T[] entities) where T : class, new();
    IStorageable<T> Storageable<T>(IEnumerable<T> entities) where T : class, new();
    InsertNavProvider<T> InsertNav<T>(T entity) where T : class, new();
}

/// <summary>
/// Every command runs on SQLite through Microsoft.Data.Sqlite and EF Core, unlike SqlSugar, which
/// supports many databases through its providers.
/// </summary>
public class SqlSugarClient : ISqlSugarClient, IDisposable
{
    public SqlSugarClient(ConnectionConfig config) : this(config, new AdoProvider(config)) { }

    internal SqlSugarClient(ConnectionConfig config, AdoProvider ado)
    {
        CurrentConnectionConfig = config;
        Ado = ado;
        CodeFirst = new CodeFirstProvider(this);
        DbMaintenance = new DbMaintenanceProvider(this);
    }

    public ConnectionConfig CurrentConnectionConfig { get; }
    public AdoProvider Ado { get; }
    public AopProvider Aop { get; } = new();
    public QueryFilterProvider QueryFilter { get; } = new();
    public CodeFirstProvider CodeFirst { get; }
    public DbMaintenanceProvider DbMaintenance { get; }
    public Utilities Utilities { get; } = new();

    public ISugarQueryable<T> Queryable<T>() where T : class, new()
    {
        EntityRegistry.Register(typeof(T));
        SugarQueryable<T>? q = null;
        q = new SugarQueryable<T>(this, ctx => (IQueryable<T>)Filtered(ctx, typeof(T), q!.ClearAll, q.Cleared), true);
        return q;
    }

    public IInsertable<T> Insertable<T>(T entity) where T : class, new() => new Insertable<T>(this, [entity]);
    public IInsertable<T> Insertable<T>(List<T> entities) where T : class, new() => new Insertable<T>(this, entities);
    public IInsertable<T> Insertable<T>(T[] entities) where T : class, new() => new Insertable<T>(this, [.. entities]);
    public IUpdateable<T> Updateable<T>(T entity) where T : class, new() => new Updateable<T>(this, [entity]);
    public IUpdateable<T> Updateable<T>(List<T> entities) where T : class, new() => new Updateable<T>(this, entities);
    public IUpdateable<T> Updateable<T>(T[] entities) where T : class, new() => new Updateable<T>(this, [.. entities]);
    public IDeleteable<T> Deleteable<T>() where T : class, new() => new Deleteable<T>(this, null);
    public IDeleteable<T> Deleteable<T>(T entity) where T : class, new() => new Deleteable<T>(this, [entity]);
    public IDeleteable<T> Deleteable<T>(Expression<Func<T, bool>> predicate) where T : class, new() => new Deleteable<T>(this, null).Where(predicate);
    public IStorageable<T> Storageable<T>(T entity) where T : class, new() => new Storageable<T>(this, [entity]);
    public IStorageable<T> Storageable<T>(List<T> entities) where T : class, new() => new Storageable<T>(this, entities);
    public IStorageable<T> Storageable<T>(T[] entities) where T : class, new() => new Storageable<T>(this, [.. entities]);
    public IStorageable<T> Storageable<T>(IEnumerable<T> entities) where T : class, new() => new Storageable<T>(this, [.. entities]);
    public InsertNavProvider<T> InsertNav<T>(T entity) where T : class, new() => new(this, entity);

    public void Dispose() => Ado.Close();

    /// <summary>Runs f on a context over this client's connection (and transaction).</summary>
    internal R Use<R>(Func<SugarContext, R> f)
    {
        var conn = Ado.Connection(out var owned);
        try
        {
            using var ctx = new SugarContext(this, conn);
            ctx.Database.SetCommandTimeout(Ado.CommandTimeOut);
            if (Ado.Transaction != null) ctx.Database.UseTransaction(Ado.Transaction);
            return f(ctx);
        }
        finally { if (owned) conn.Dispose(); }
    }

    internal int Execute(SugarContext ctx, string sql, List<object> values) =>
        ctx.Database.ExecuteSqlRaw(sql, values.Select((v, i) => (object)new SqliteParameter("@p" + i, v)).ToArray());

    /// <summary>The rows of t that this client's filters let through, less those cleared.</summary>
    internal IQueryable Filtered(SugarContext ctx, Type t, bool clearAll, ICollection<Type> cleared)
    {
        var q = ctx.SetOf(t);
        if (clearAll) return q;
        foreach (var (type, filter) in QueryFilter.Filters.ToList())
            if (type.IsAssignableFrom(t) && !cleared.Any(c => c.IsAssignableFrom(type)))
                q = QueryableOps.Where(q, FilterRebinder.Rebind(filter, t));
        return q;
    }

    internal void LogExecuting(DbCommand cmd)
    {
        Ado.SqlStackTrace = StackTraceInfo.Capture();
        Aop.OnLogExecuting?.Invoke(cmd.CommandText, Parameters(cmd));
    }

    internal void LogExecuted(DbCommand cmd, TimeSpan duration)
    {
        Ado.SqlExecutionTime = duration;
        Aop.OnLogExecuted?.Invoke(cmd.CommandText, Parameters(cmd));
    }

    internal void LogError(DbCommand cmd, Exception ex) =>
        Aop.OnError?.Invoke(new SqlSugarException(ex.Message, cmd.CommandText, Parameters(cmd), ex));

    private static SugarParameter[] Parameters(DbCommand cmd) =>
        [.. cmd.Parameters.Cast<DbParameter>().Select(p => new SugarParameter(p.ParameterName, p.Value))];
}

/// <summary>
/// A client for each async flow: every call goes through GetContext(), which hands out a new
/// client sharing the flow's connection state, so a transaction begun in a method holds for that
/// method's later calls.
/// </summary>
public class SqlSugarScope : ISqlSugarClient
{
    private readonly AsyncLocal<AdoProvider> flow = new();

    public SqlSugarScope(ConnectionConfig config) { CurrentConnectionConfig = config; }

    /// <summary>
    /// Each call builds a new client with fresh Aop, QueryFilter and Utilities objects, so events
    /// or filters set through the scope are not kept for later calls, and only the AdoProvider is
    /// shared per async flow. SqlSugar's scope keeps these settings on the flow's context.
    /// </summary>
    protected virtual SqlSugarClient GetContext() => new(CurrentConnectionConfig, flow.Value ??= new AdoProvider(CurrentConnectionConfig));

    public ConnectionConfig CurrentConnectionConfig { get; }
    public AdoProvider Ado => GetContext().Ado;
    public AopProvider Aop => GetContext().Aop;
    public QueryFilterProvider QueryFilter => GetContext().QueryFilter;
    public CodeFirstProvider CodeFirst => GetContext().CodeFirst;
    public DbMaintenanceProvider DbMaintenance => GetContext().DbMaintenance;
    public Utilities Utilities => GetContext().Utilities;
    public ISugarQueryable<T> Queryable<T>() where T : class, new() => GetContext().Queryable<T>();
    public IInsertable<T> Insertable<T>(T entity) where T : class, new() => GetContext().Insertable(entity);
    public IInsertable<T> Insertable<T>(List<T> entities) where T : class, new() => GetContext().Insertable(entities);
    public IInsertable<T> Insertable<T>(T[] entities) where T : class, new() => GetContext().Insertable(entities);
    public IUpdateable<T> Updateable<T>(T entity) where T : class, new() => GetContext().Updateable(entity);
    public IUpdateable<T> Updateable<T>(List<T> entities) where T : class, new() => GetContext().Updateable(entities);
    public IUpdateable<T> Updateable<T>(T[] entities) where T : class, new() => GetContext().Updateable(entities);
    public IDeleteable<T> Deleteable<T>() where T : class, new() => GetContext().Deleteable<T>();
    public IDeleteable<T> Deleteable<T>(T entity) where T : class, new() => GetContext().Deleteable(entity);
    public IDeleteable<T> Deleteable<T>(Expression<Func<T, bool>> predicate) where T : class, new() => GetContext().Deleteable(predicate);
    public IStorageable<T> Storageable<T>(T entity) where T : class, new() => GetContext().Storageable(entity);
    public IStorageable<T> Storageable<T>(List<T> entities) where T : class, new() => GetContext().Storageable(entities);
    public IStorageable<T> Storageable<T>(T[] entities) where T : class, new() => GetContext().Storageable(entities);
    public IStorageable<T> Storageable<T>(IEnumerable<T> entities) where T : class, new() => GetContext().Storageable(entities);
    public InsertNavProvider<T> InsertNav<T>(T entity) where T : class, new() => GetContext().InsertNav(entity);
}

public class AdoProvider
{
    private readonly ConnectionConfig config;
    private SqliteConnection? connection;

    internal AdoProvider(ConnectionConfig config) { this.config = config; }

    public int CommandTimeOut { get; set; } = 30;
    public TimeSpan SqlExecutionTime { get; internal set; }
    public StackTraceInfo SqlStackTrace { get; internal set; } = new();
    internal SqliteTransaction? Transaction { get; private set; }

    internal SqliteConnection Connection(out bool owned)
    {
        owned = Transaction == null;
        if (!owned) return connection!;
        var conn = new SqliteConnection(config.ConnectionString);
        conn.Open();
        return conn;
    }

    public void BeginTran()
    {
        Close();
        connection = new SqliteConnection(config.ConnectionString);
        connection.Open();
        Transaction = connection.BeginTransaction();
    }

    public void CommitTran() { Transaction?.Commit(); Close(); }
    public void RollbackTran() { Transaction?.Rollback(); Close(); }
    /// <summary>
    /// These async forms do their work synchronously and return completed tasks, unlike SqlSugar's,
    /// which run asynchronously.
    /// </summary>
    public Task BeginTranAsync() { BeginTran(); return Task.CompletedTask; }
    public Task CommitTranAsync() { CommitTran(); return Task.CompletedTask; }
    public Task RollbackTranAsync() { RollbackTran(); return Task.CompletedTask; }

    internal void Close()
    {
        Transaction?.Dispose();
        Transaction = null;
        connection?.Dispose();
        connection = null;
    }
}

public class AopProvider
{
    public Action<string, SugarParameter[]>? OnLogExecuting { get; set; }
    public Action<string, SugarParameter[]>? OnLogExecuted { get; set; }
    public Action<SqlSugarException>? OnError { get; set; }
    /// <summary>Called for each column of each row inserted or updated, before it is written.</summary>
    public Action<object?, DataFilterModel>? DataExecuting { get; set; }
}

public class QueryFilterProvider
{
    internal List<(Type Type, LambdaExpression Filter)> Filters { get; } = [];

    /// <summary>Applies to every entity type assignable to T.</summary>
    public QueryFilterProvider AddTableFilter<T>(Expression<Func<T, bool>> filter)
    {
        Filters.Add((typeof(T), filter));
        return this;
    }

    public QueryFilterProvider AddTableFilterIF<T>(bool condition, Expression<Func<T, bool>> filter) =>
        condition ? AddTableFilter(filter) : this;

    /// <summary>A filter written as a Dynamic LINQ lambda such as "it => it.Name == \"A\"".</summary>
    public QueryFilterProvider AddTableFilter(Type type, string shortName, FormattableString filter)
    {
        var text = filter.ToString().Trim();
        var arrow = text.IndexOf("=>", StringComparison.Ordinal);
        if (arrow >= 0 && text[..arrow].Trim() == shortName) text = text[(arrow + 2)..];
        Filters.Add((type, DynamicExpressionParser.ParseLambda([Expression.Parameter(type, shortName)], typeof(bool), text)));
        return this;
    }

    public QueryFilterProvider AddTableFilter(Type type, Expression<Func<bool>> filter)
    {
        Filters.Add((type, Expression.Lambda(filter.Body, Expression.Parameter(type, "it"))));
        return this;
    }
}

/// <summary>Rebinds a filter written against an interface to an entity type's own properties.</summary>
internal sealed class FilterRebinder(ParameterExpression from, ParameterExpression to) : ExpressionVisitor
{
    public static LambdaExpression Rebind(LambdaExpression filter, Type t)
    {
        var from = filter.Parameters[0];
        if (from.Type == t) return filter;
        var to = Expression.Parameter(t, from.Name);
        return Expression.Lambda(new FilterRebinder(from, to).Visit(filter.Body), to);
    }

    protected override Expression VisitParameter(ParameterExpression node) => node == from ? to : node;

    protected override Expression VisitMember(MemberExpression node) =>
        QueryableOps.StripConvert(node.Expression!) == from ? Expression.Property(to, node.Member.Name) : base.VisitMember(node);
}

public class CodeFirstProvider
{
    private readonly SqlSugarClient client;
    internal CodeFirstProvider(SqlSugarClient client) { this.client = client; }

    /// <summary>SQLite text has no length; kept for the callers.</summary>
    public CodeFirstProvider SetStringDefaultLength(int length) => this;

    /// <summary>A table split by time is one table here.</summary>
    public CodeFirstProvider SplitTables() => this;

    /// <summary>Creates the missing tables and adds their missing columns.</summary>
    public void InitTables(params Type[] types)
    {
        EntityRegistry.Register(types);
        var conn = client.Ado.Connection(out var owned);
        try
        {
            foreach (var t in types)
            {
                var info = EntityInfo.Get(t);
                var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = $"SELECT name FROM pragma_table_info('{info.Table}')";
                    using var reader = cmd.ExecuteReader();
                    while (reader.Read()) existing.Add(reader.GetString(0));
                }
                var columns = info.Columns.Select(c => $"\"{c.PropertyName}\" {EntityInfo.SqlType(c)}{(IsNullable(c) ? "" : " NOT NULL" + (existing.Count > 0 ? $" DEFAULT {(EntityInfo.SqlType(c) == "TEXT" ? "''" : "0")}" : ""))}{(c.IsPrimarykey ? " PRIMARY KEY" : "")}").ToList();
                var sql = existing.Count == 0
                    ? [$"CREATE TABLE \"{info.Table}\" ({string.Join(", ", columns)})"]
                    : info.Columns.Where(c => !existing.Contains(c.PropertyName)).Select(c => $"ALTER TABLE \"{info.Table}\" ADD COLUMN {columns[info.Columns.IndexOf(c)]}").ToList();
                foreach (var s in sql)
                {
                    using var cmd = conn.CreateCommand();
                    cmd.Transaction = client.Ado.Transaction;
                    cmd.CommandText = s;
                    cmd.ExecuteNonQuery();
                }
            }
        }
        finally { if (owned) conn.Dispose(); }
    }

    private bool IsNullable(EntityColumnInfo c)
    {
        var column = new EntityColumnInfo { PropertyInfo = c.PropertyInfo, IsPrimarykey = c.IsPrimarykey, IsNullable = c.IsNullable, Attr = c.Attr };
        client.CurrentConnectionConfig.ConfigureExternalServices?.EntityService?.Invoke(c.PropertyInfo, column);
        return column.IsNullable && !column.IsPrimarykey;
    }
}

public class DbMaintenanceProvider
{
    private readonly SqlSugarClient client;
    internal DbMaintenanceProvider(SqlSugarClient client) { this.client = client; }

    /// <summary>Opening a SQLite connection creates the file; its folder is made first.</summary>
    public bool CreateDatabase()
    {
        var file = new SqliteConnectionStringBuilder(client.CurrentConnectionConfig.ConnectionString).DataSource;
        var dir = Path.GetDirectoryName(Path.GetFullPath(file));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var conn = client.Ado.Connection(out var owned);
        if (owned) conn.Dispose();
        return true;
    }
}
