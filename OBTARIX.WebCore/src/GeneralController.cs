/*
 * Generic CRUD endpoints over SqlSugar that subclasses bind to an entity type. The Db client comes
 * from the non-generic GeneralController base. Each read path feeds its rows through the
 * ProcessEntityBeforeReturn hook before returning them. The two-parameter layer adds paged, list
 * and tree queries, filtered by an abstract ApplyQueryConditions. The three-parameter layer
 * instead filters with ApplyPageConditions and maps the rows to a return type with Mapster.
 */
using Mapster;
using Microsoft.AspNetCore.Mvc;
using SqlSugar;
using System.Linq.Expressions;

namespace OBTARIX.WebCore;
/// <summary>
/// Single-entity layer: save, status toggle, hard and soft delete, and lookup by id. Each lookup is
/// by long primary key.
/// </summary>
public abstract class GeneralController<TEntity> : GeneralController
    where TEntity : class, IEntity, new()
{
    [IgnoreApiExplorer]
    public virtual async Task Save(TEntity model)
    {
        // Storageable chooses insert or update for the model according to whether its primary key
        // already exists.
        await Db.Storageable<TEntity>(model).ExecuteCommandAsync();
    }
    [IgnoreApiExplorer]
    public virtual async Task Status([FromQuery] long id, [FromQuery] bool status)
    {
        // InSingleAsync yields null when no row has this id, and that null is passed to
        // ThrowIfNull with the message.
        var o = await Db.Queryable<TEntity>().InSingleAsync(id);
        o.ThrowIfNull("对象不存在或已删除");
        // The entity type is checked only after the row has been read, so a type without IStatus
        // still costs one query before the exception.
        if (o is IStatus s)
        {
            s.Status = status;
        }
        else
        {
            throw new Exception("实体类型必须实现IStatus接口");
        }
        // Writes the whole loaded object back, not only the Status column.
        await Db.Updateable<TEntity>(o).ExecuteCommandAsync();
    }
    [IgnoreApiExplorer]
    public virtual async Task Delete([FromQuery] long id)
    {
        var o = await Db.Queryable<TEntity>().InSingleAsync(id);
        o.ThrowIfNull("对象已删除或不存在!");
        // Rows whose SysFlag is true are protected from deletion. Types without ISysFlag skip this
        // check.
        if (o is ISysFlag flag && flag.SysFlag)
        {
            throw new Exception("默认对象不允许删除");
        }
        // Physical delete. SafeDelete below keeps the row and stamps DeleteTime instead.
        await Db.Deleteable<TEntity>(o).ExecuteCommandAsync();
    }

    [IgnoreApiExplorer]
    public virtual async Task SafeDelete([FromQuery] long id)
    {
        var o = await Db.Queryable<TEntity>().InSingleAsync(id);
        o.ThrowIfNull("对象已删除或不存在!");
        if (o is ISysFlag flag && flag.SysFlag)
        {
            throw new Exception("默认对象不允许删除");
        }

        if (o is ISafeDeleted safe)
        {
            // Uses local time, not UTC.
            safe.DeleteTime = DateTime.Now;
        }
        else
        {
            throw new Exception("实体类型必须实现 ISafeDeleted 接口");
        }
        await Db.Updateable<TEntity>(o).ExecuteCommandAsync();
    }

    /// <summary>
    /// Hook for subclasses to add joins or filters before the id lookup in Details. The default
    /// leaves the query unchanged.
    /// </summary>
    protected virtual ISugarQueryable<TEntity> ApplyDetailsConditions(ISugarQueryable<TEntity> queryable)
    {
        return queryable;
    }

    [IgnoreApiExplorer]
    public virtual async Task<TEntity> Details([FromQuery] long id)
    {
        var queryable = Db.Queryable<TEntity>();
        var result = await ApplyDetailsConditions(queryable).InSingleAsync(id);
        // Runs even when no row matched, so an override of ProcessEntityBeforeReturn may receive
        // null here.
        ProcessEntityBeforeReturn(result);
        return result;
    }

    /// <summary>
    /// 处理返回前的数据（如解密），子类可以重写此方法
    /// </summary>
    /// <param name="entity">查询出来的实体对象</param>
    protected virtual void ProcessEntityBeforeReturn(TEntity entity)
    {
        // 默认实现为空，子类可以重写
    }
}
/// <summary>
/// Adds query-model-driven Page, List and Tree endpoints. All three share ApplyQueryConditions,
/// which every subclass must supply.
/// </summary>
public abstract class GeneralController<TEntity, TQueryModel> : GeneralController<TEntity>
    where TEntity : class, IEntity, new()
    where TQueryModel : Paging
{
    protected abstract ISugarQueryable<TEntity> ApplyQueryConditions(ISugarQueryable<TEntity> queryable, TQueryModel model);
    [IgnoreApiExplorer]
    public virtual async Task<PagingResult<TEntity>> Page([FromQuery] TQueryModel paging)
    {
        var queryable = Db.Queryable<TEntity>();
        // Paging.Page and PageSize select the slice. paging.Return then wraps the rows into the
        // PagingResult.
        var o = await ApplyQueryConditions(queryable, paging).ToPageListAsync(paging.Page, paging.PageSize, paging.Total);
        // 处理返回前的行数据
        o.ForEach(ProcessEntityBeforeReturn);
        return paging.Return(o);
    }

    [IgnoreApiExplorer]
    public virtual async Task<List<TEntity>> List([FromQuery] TQueryModel model)
    {
        var queryable = Db.Queryable<TEntity>();
        var o = await ApplyQueryConditions(queryable, model).ToListAsync();
        // 处理返回前的行数据
        o.ForEach(ProcessEntityBeforeReturn);
        return o;
    }


    [IgnoreApiExplorer]
    public virtual async Task<List<TEntity>> Tree([FromQuery] TQueryModel model, [FromQuery] long rootId = 0)
    {
        // TEntity is not constrained to ITree, so the check happens at run time and the casts
        // below are needed.
        typeof(TEntity).IsAssignableTo(typeof(ITree<TEntity>)).ThrowIfFalse("实体类型必须实现ITree接口");
        var queryable = Db.Queryable<TEntity>();
        var queryableTree = ApplyQueryConditions(queryable, model);
        // 类型转换以兼容SugarQueryable表达式的强类型识别
        var o = await queryableTree.ToTreeAsync(o => (o as ITree<TEntity>)!.Children,
                                                o => (o as ITree<TEntity>)!.ParentId!,
                                                rootId);
        if (o.Count > 0)
        {
            // Only the roots are in o, so recursion is needed for the hook to reach the
            // descendants.
            o.ForEach(entity => ProcessTreeNode((entity as ITree<TEntity>)!));
        }
        return o;
    }

    /// <summary>
    /// 处理树形结构中的节点及其所有子孙节点
    /// </summary>
    /// <param name="treeNode">当前处理的树结构</param>
    private void ProcessTreeNode(ITree<TEntity> treeNode)
    {
        // Depth-first: the parent is processed before its children. A node with null or empty
        // Children ends the recursion.
        ProcessEntityBeforeReturn((treeNode as TEntity)!);
        if (treeNode.Children != null && treeNode.Children.Count > 0)
        {
            treeNode.Children.ForEach(child => ProcessTreeNode((child as ITree<TEntity>)!));
        }
    }
}
/// <summary>
/// GeneralController 的扩展类，提供用于返回值类型转换的钩子
/// </summary>
/// <typeparam name="TEntity">实体类型</typeparam>
/// <typeparam name="TQueryModel">查询参数类型</typeparam>
/// <typeparam name="TReturnType">返回值类型</typeparam>
public abstract class GeneralController<TEntity, TQueryModel, TReturnType> : GeneralController<TEntity>
    where TEntity : class, IEntity, new()
    where TQueryModel : Paging
    where TReturnType : class
{
    /// <summary>
    /// 应用查询条件，子类可以重写此方法添加特定于例如分页逻辑的条件
    /// </summary>
    /// <param name="queryable">可查询对象</param>
    /// <param name="model">查询参数</param>
    /// <returns>应用条件后的可查询对象</returns>
    protected abstract ISugarQueryable<TEntity> ApplyPageConditions(ISugarQueryable<TEntity> queryable, TQueryModel model);

    /// <summary>
    /// 查询返回值转换方法，子类可以重新此方法转换集合中的行对象的类型
    /// </summary>
    /// <param name="entitys">查询出来的行实体集合</param>
    /// <returns>转换后的行值类型</returns>
    protected virtual List<TReturnType> AdaptReturnType(List<TEntity> entitys)
    {
        // ToList forces the lazy Select, so the hook has run on every row before the list is
        // returned. An override replaces both the hook call and the mapping.
        return entitys.Select(o =>
        {
            ProcessEntityBeforeReturn(o);
            return o.Adapt<TReturnType>(); // 使用Mapster的Adapt方法进行类型转换
        }).ToList();
    }

    [IgnoreApiExplorer]
    public virtual new async Task<PagingResult<TReturnType>> Page([FromQuery] TQueryModel paging)
    {
        var queryable = Db.Queryable<TEntity>();
        // Filters with ApplyPageConditions, not ApplyQueryConditions, which this layer does not
        // declare.
        var dbResult = await ApplyPageConditions(queryable, paging).ToPageListAsync(paging.Page, paging.PageSize, paging.Total);
        // Builds the entity page first, then copies its Page, PageSize and Total into a new result
        // holding the mapped rows.
        var result = paging.Return(dbResult);
        // 处理返回前的行对象
        return new PagingResult<TReturnType>(result.Page, result.PageSize, result.Total, AdaptReturnType(result.Rows));
    }

    [IgnoreApiExplorer]
    public virtual new async Task<List<TReturnType>> List([FromQuery] TQueryModel model)
    {
        var queryable = Db.Queryable<TEntity>();
        // Same filter as Page but without paging. Every matching row is mapped.
        var dbResult = await ApplyPageConditions(queryable, model).ToListAsync();
        // 处理返回前的行对象
        return AdaptReturnType(dbResult);
    }
}
