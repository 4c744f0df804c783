/*
 * Replacement of SqlSugar (not served here): the query builder the project calls. Conditions,
 * order and projection become an EF Core LINQ query run on SQLite; the client's filters join in at
 * run time unless cleared; navigation members inside conditions become subqueries on the related
 * table without its filters, and string Contains becomes LIKE, which SQLite matches regardless of
 * ASCII case; Includes loads related rows with further queries; ToTree builds the tree from the
 * rows read.
 */
using System.Collections;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore;

namespace SqlSugar;

public interface ISugarQueryable<T>
{
    ISugarQueryable<T> Where(Expression<Func<T, bool>> predicate);
    ISugarQueryable<T> WhereIF(bool condition, Expression<Func<T, bool>> predicate);
    ISugarQueryable<T> OrderBy(Expression<Func<T, object>> key, OrderByType type = OrderByType.Asc);
    ISugarQueryable<T> OrderByDescending(Expression<Func<T, object>> key);
    ISugarQueryable<TResult> Select<TResult>(Expression<Func<T, TResult>> selector);
    ISugarQueryable<T> Distinct();
    ISugarQueryable<T> Includes<TReturn>(Expression<Func<T, TReturn>> navigation);
    ISugarQueryable<T> ClearFilter();
    ISugarQueryable<T> ClearFilter<TFilter>();
    ISugarQueryable<T> SplitTable();
    List<T> ToList();
    Task<List<T>> ToListAsync();
    Task<List<T>> ToPageListAsync(int pageNumber, int pageSize, RefAsync<int> totalNumber);
    T InSingle(object primaryKey);
    Task<T> InSingleAsync(object primaryKey);
    T First();
    T First(Expression<Func<T, bool>> predicate);
    Task<T> FirstAsync();
    Task<T> FirstAsync(Expression<Func<T, bool>> predicate);
    T Single(Expression<Func<T, bool>> predicate);
    Task<T> SingleAsync(Expression<Func<T, bool>> predicate);
    bool Any();
    Task<bool> AnyAsync();
    Task<bool> AnyAsync(Expression<Func<T, bool>> predicate);
    List<T> ToTree(Expression<Func<T, IEnumerable<object>>> children, Expression<Func<T, object>> parentId, object? rootValue, object[]? childIds = null);
    Task<List<T>> ToTreeAsync(Expression<Func<T, IEnumerable<object>>> children, Expression<Func<T, object>> parentId, object? rootValue, object[]? childIds = null);
}

internal sealed class SugarQueryable<T>(SqlSugarClient client, Func<SugarContext, IQueryable<T>> source, bool isEntity) : ISugarQueryable<T>
{
    private readonly List<Expression<Func<T, bool>>> wheres = [];
    private readonly List<(LambdaExpression Key, bool Desc)> orders = [];
    private readonly List<string[]> includes = [];
    private bool distinct;
    internal bool ClearAll { get; private set; }
    internal List<Type> Cleared { get; } = [];

    public ISugarQueryable<T> Where(Expression<Func<T, bool>> predicate) { wheres.Add(predicate); return this; }
    public ISugarQueryable<T> WhereIF(bool condition, Expression<Func<T, bool>> predicate) => condition ? Where(predicate) : this;
    public ISugarQueryable<T> OrderByDescending(Expression<Func<T, object>> key) => OrderBy(key, OrderByType.Desc);
    public ISugarQueryable<T> Distinct() { distinct = true; return this; }
    public ISugarQueryable<T> ClearFilter() { ClearAll = true; return this; }
    public ISugarQueryable<T> ClearFilter<TFilter>() { Cleared.Add(typeof(TFilter)); return this; }
    /// <summary>
    /// SplitTable here returns the same query over the one table named after the class, unlike
    /// SqlSugar, which reads from the tables split by the time column.
    /// </summary>
    public ISugarQueryable<T> SplitTable() => this;

    /// <summary>A later OrderBy sorts within the earlier ones.</summary>
    public ISugarQueryable<T> OrderBy(Expression<Func<T, object>> key, OrderByType type = OrderByType.Asc)
    {
        orders.Add((Expression.Lambda(QueryableOps.StripConvert(key.Body), key.Parameters), type == OrderByType.Desc));
        return this;
    }

    public ISugarQueryable<TResult> Select<TResult>(Expression<Func<T, TResult>> selector) =>
        new SugarQueryable<TResult>(client, ctx => Build(ctx).Select((Expression<Func<T, TResult>>)new NavRewriter(ctx).Visit(selector)), false);

    public ISugarQueryable<T> Includes<TReturn>(Expression<Func<T, TReturn>> navigation)
    {
        includes.Add(QueryableOps.MemberPath(navigation));
        return this;
    }

    private IQueryable<T> Build(SugarContext ctx)
    {
        var q = source(ctx);
        foreach (var w in wheres) q = q.Where((Expression<Func<T, bool>>)new NavRewriter(ctx).Visit(w));
        for (var i = 0; i < orders.Count; i++)
        {
            var (key, desc) = orders[i];
            var method = i == 0 ? (desc ? "OrderByDescending" : "OrderBy") : (desc ? "ThenByDescending" : "ThenBy");
            q = q.Provider.CreateQuery<T>(Expression.Call(typeof(Queryable), method, [typeof(T), key.ReturnType], q.Expression, Expression.Quote(key)));
        }
        return distinct ? q.Distinct() : q;
    }

    private List<T> Run(Func<IQueryable<T>, List<T>> f) => client.Use(ctx =>
    {
        var rows = f(Build(ctx));
        if (isEntity)
            foreach (var path in includes) Include(ctx, rows.Cast<object>().ToList(), typeof(T), path, 0);
        return rows;
    });

    public List<T> ToList() => Run(q => q.ToList());
    /// <summary>
    /// The query runs synchronously on the calling thread and comes back as an already completed
    /// task, as with every other Async method in this class, unlike SqlSugar, whose async methods
    /// run the command asynchronously.
    /// </summary>
    public Task<List<T>> ToListAsync() => Task.FromResult(ToList());

    public Task<List<T>> ToPageListAsync(int pageNumber, int pageSize, RefAsync<int> totalNumber)
    {
        var rows = Run(q =>
        {
            totalNumber.Value = q.Count();
            return q.Skip((Math.Max(pageNumber, 1) - 1) * pageSize).Take(pageSize).ToList();
        });
        return Task.FromResult(rows);
    }

    public T InSingle(object primaryKey)
    {
        var key = EntityInfo.Get(typeof(T)).Key.PropertyInfo;
        var e = Expression.Parameter(typeof(T), "e");
        var value = Convert.ChangeType(primaryKey, Nullable.GetUnderlyingType(key.PropertyType) ?? key.PropertyType);
        return First(Expression.Lambda<Func<T, bool>>(Expression.Equal(Expression.Property(e, key), QueryableOps.Parameter(value, key.PropertyType)), e));
    }

    public Task<T> InSingleAsync(object primaryKey) => Task.FromResult(InSingle(primaryKey));
    public T First() => Run(q => q.Take(1).ToList()).FirstOrDefault()!;
    public T First(Expression<Func<T, bool>> predicate) => Where(predicate).First();
    public Task<T> FirstAsync() => Task.FromResult(First());
    public Task<T> FirstAsync(Expression<Func<T, bool>> predicate) => Task.FromResult(First(predicate));

    public T Single(Expression<Func<T, bool>> predicate)
    {
        Where(predicate);
        var rows = Run(q => q.Take(2).ToList());
        if (rows.Count > 1) throw new SqlSugarException("Single found more than one row", "", Array.Empty<SugarParameter>());
        return rows.FirstOrDefault()!;
    }

    public Task<T> SingleAsync(Expression<Func<T, bool>> predicate) => Task.FromResult(Single(predicate));
    public bool Any() => client.Use(ctx => Build(ctx).Any());
    public Task<bool> AnyAsync() => Task.FromResult(Any());
    public Task<bool> AnyAsync(Expression<Func<T, bool>> predicate) => Task.FromResult(Where(predicate).Any());

    public Task<List<T>> ToTreeAsync(Expression<Func<T, IEnumerable<object>>> children, Expression<Func<T, object>> parentId, object? rootValue, object[]? childIds = null) =>
        Task.FromResult(ToTree(children, parentId, rootValue, childIds));

    /// <summary>
    /// Roots are the rows whose parent id is rootValue. Given childIds, only those rows and their
    /// ancestors stay.
    /// </summary>
    public List<T> ToTree(Expression<Func<T, IEnumerable<object>>> children, Expression<Func<T, object>> parentId, object? rootValue, object[]? childIds = null)
    {
        var rows = ToList();
        var childProp = typeof(T).GetProperty(QueryableOps.MemberPath(children).Last())!;
        var parentOf = parentId.Compile();
        var key = EntityInfo.Get(typeof(T)).Key.PropertyInfo;
        static string Norm(object? v) => Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) ?? "";
        if (childIds != null)
        {
            var byId = rows.ToDictionary(r => Norm(key.GetValue(r)));
            var keep = new HashSet<string>();
            foreach (var id in childIds)
                for (var cur = byId.GetValueOrDefault(Norm(id)); cur != null && keep.Add(Norm(key.GetValue(cur)));)
                    cur = byId.GetValueOrDefault(Norm(parentOf(cur)));
            rows = rows.Where(r => keep.Contains(Norm(key.GetValue(r)))).ToList();
        }
        var byParent = rows.ToLookup(r => Norm(parentOf(r)));
        foreach (var row in rows)
        {
            var list = QueryableOps.NewList(childProp.PropertyType);
            foreach (var child in byParent[Norm(key.GetValue(row))]) list.Add(child);
            childProp.SetValue(row, list);
        }
        return byParent[Norm(rootValue)].ToList();
    }

    /// <summary>Loads the navigation path[i] of the rows that lack it, then goes one step deeper.</summary>
    private void Include(SugarContext ctx, List<object> rows, Type type, string[] path, int i)
    {
        if (i == path.Length || rows.Count == 0) return;
        var prop = type.GetProperty(path[i])!;
        var nav = EntityInfo.Get(type).Navs[path[i]];
        var missing = rows.Where(r => prop.GetValue(r) == null).ToList();
        Type target;
        if (nav.MappingType == null)
        {
            target = prop.PropertyType;
            var fk = type.GetProperty(nav.Name)!;
            var key = EntityInfo.Get(target).Key.PropertyInfo;
            var found = ctx.ByKeys(target, key.Name, missing.Select(fk.GetValue)).ToDictionary(key.GetValue);
            foreach (var r in missing)
                if (fk.GetValue(r) is { } id && found.TryGetValue(id, out var related)) prop.SetValue(r, related);
        }
        else
        {
            target = prop.PropertyType.GetGenericArguments()[0];
            var ownKey = EntityInfo.Get(type).Key.PropertyInfo;
            var targetKey = EntityInfo.Get(target).Key.PropertyInfo;
            PropertyInfo a = nav.MappingType.GetProperty(nav.Name)!, b = nav.MappingType.GetProperty(nav.BName!)!;
            var links = ctx.ByKeys(nav.MappingType, a.Name, missing.Select(ownKey.GetValue));
            var found = ctx.ByKeys(target, targetKey.Name, links.Select(b.GetValue)).ToDictionary(targetKey.GetValue);
            foreach (var r in missing)
            {
                var list = QueryableOps.NewList(prop.PropertyType);
                foreach (var link in links.Where(l => Equals(a.GetValue(l), ownKey.GetValue(r))))
                    if (found.TryGetValue(b.GetValue(link)!, out var related)) list.Add(related);
                prop.SetValue(r, list);
            }
        }
        var next = rows.Select(prop.GetValue).SelectMany(v => v is IEnumerable e ? e.Cast<object>() : v == null ? [] : [v]).ToList();
        Include(ctx, next, target, path, i + 1);
    }
}

/// <summary>
/// Turns a one-to-one navigation member inside a condition, such as t.Role.Status, into a
/// subquery on the related table keyed by the entity's own key property, without that table's
/// filters, and s.Contains(x) on strings into s LIKE '%' || x || '%', as SqlSugar writes it.
/// </summary>
internal sealed class NavRewriter(SugarContext ctx) : ExpressionVisitor
{
    private static readonly MethodInfo Contains = typeof(string).GetMethod(nameof(string.Contains), [typeof(string)])!;
    private static readonly MethodInfo Concat = typeof(string).GetMethod(nameof(string.Concat), [typeof(string), typeof(string)])!;
    private static readonly MethodInfo Like = typeof(DbFunctionsExtensions).GetMethod(nameof(DbFunctionsExtensions.Like), [typeof(DbFunctions), typeof(string), typeof(string)])!;

    protected override Expression VisitMethodCall(MethodCallExpression node)
    {
        if (node.Method != Contains) return base.VisitMethodCall(node);
        var percent = Expression.Constant("%");
        var pattern = Expression.Add(Expression.Add(percent, Visit(node.Arguments[0]), Concat), percent, Concat);
        return Expression.Call(Like, Expression.Constant(EF.Functions), Visit(node.Object!), pattern);
    }

    protected override Expression VisitMember(MemberExpression node)
    {
        if (node.Expression is MemberExpression { Member: PropertyInfo navProp } inner &&
            inner.Expression != null &&
            navProp.GetCustomAttribute<Navigate>() is { MappingType: null } nav)
        {
            var owner = Visit(inner.Expression);
            var target = navProp.PropertyType;
            var key = EntityInfo.Get(target).Key.PropertyInfo;
            var y = Expression.Parameter(target, "y");
            Expression fk = Expression.Property(owner, nav.Name), pk = Expression.Property(y, key);
            if (fk.Type != pk.Type)
            {
                var common = typeof(Nullable<>).MakeGenericType(Nullable.GetUnderlyingType(pk.Type) ?? pk.Type);
                fk = Expression.Convert(fk, common);
                pk = Expression.Convert(pk, common);
            }
            var set = ctx.SetOf(target).Expression;
            var where = Expression.Call(typeof(Queryable), nameof(Queryable.Where), [target], set, Expression.Quote(Expression.Lambda(Expression.Equal(pk, fk), y)));
            var select = Expression.Call(typeof(Queryable), nameof(Queryable.Select), [target, node.Type], where, Expression.Quote(Expression.Lambda(Expression.MakeMemberAccess(y, node.Member), y)));
            return Expression.Call(typeof(Queryable), nameof(Queryable.FirstOrDefault), [node.Type], select);
        }
        return base.VisitMember(node);
    }
}
