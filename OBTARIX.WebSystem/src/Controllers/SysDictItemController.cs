/*
 * Serves dictionary items through the generic controller. Paging, tree, list, status toggle and
 * delete forward to the base class, filtered by label keyword, dictionary id and status. Sorting
 * moves one item up or down among all items of its dictionary and renumbers them all from 1.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using OBTARIX.WebCore;
using OBTARIX.WebSystem.Entitys;
using SqlSugar;

namespace OBTARIX.WebSystem.Controllers;

public class SysDictItemQueryModel : KeywordAndStatusPaging
{
    /// <summary>
    /// 按字典表ID筛选
    /// </summary>
    public long? DictId { get; set; }
}

/// <summary>
/// 字典项管理
/// </summary>
[Authorize]
[ApiExplorerSettings(GroupName = OpenApiGroup.Sys)]
public class SysDictItemController : GeneralController<SysDictItem, SysDictItemQueryModel>
{
    protected override ISugarQueryable<SysDictItem> ApplyQueryConditions(ISugarQueryable<SysDictItem> queryable, SysDictItemQueryModel model)
    {
        // Keyword matches DictLabel only; a null DictId or Status skips that filter.
        return queryable
           .WhereIF(!string.IsNullOrEmpty(model.Keyword), t => t.DictLabel.Contains(model.Keyword))
           .WhereIF(model.DictId != null, t => t.DictId == model.DictId)
           .WhereIF(model.Status != null, t => t.Status == model.Status);
    }

    /// <summary>
    /// 重写返回实体处理
    /// </summary>
    /// <param name="entity">实体</param>
    protected override void ProcessEntityBeforeReturn(SysDictItem entity)
    {
        // Hook for entities before they are returned; here it only calls EmptyStringToNull.
        entity.EmptyStringToNull();
    }

    [HttpGet]
    public override Task<PagingResult<SysDictItem>> Page([FromQuery] SysDictItemQueryModel paging)
    {
        return base.Page(paging);
    }

    [HttpGet]
    public override Task<List<SysDictItem>> Tree([FromQuery] SysDictItemQueryModel model, [FromQuery] long RootId = 0)
    {
        return base.Tree(model, RootId);
    }


    [HttpGet]
    public override Task<List<SysDictItem>> List([FromQuery] SysDictItemQueryModel model)
    {
        return base.List(model);
    }


    [HttpPut]
    public override Task Status([FromQuery] long id, [FromQuery] bool status)
    {
        return base.Status(id, status);
    }


    /// <summary>
    /// 删除字典项
    /// </summary>
    /// <param name="id">指定要删除的ID</param>
    [HttpDelete]
    public override Task Delete([FromQuery] long id)
    {
        return base.Delete(id);
    }


    /// <summary>
    /// 列表兄弟排序，使用该方法时分页筛选里的排序是无效的
    /// </summary>
    /// <param name="id">表ID</param>
    /// <param name="direction">排序方向，可选项有 up 和 down ， 指定排序方向</param>
    [HttpPatch]
    public async Task Sorting([FromQuery] long id, string direction = "up")
    {
        var entity = await Db.Queryable<SysDictItem>().InSingleAsync(id);
        entity.ThrowIfNull("字典项不存在，操作失败");
        var dictId = entity.DictId;
        //查询出所有兄弟列表
        var items = await Db.Queryable<SysDictItem>().Where(o => o.DictId == dictId).OrderBy(o => o.DictSort).ToListAsync();
        //重排兄弟类别顺序
        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i];
            // Doubling puts sorts two apart, so the shift of 3 lands exactly one place past the
            // neighbour: A, B, C get 2, 4, 6, and moving C up gives 3, between A and B.
            item.DictSort = (i + 1) * 2; //防止特定情况下 relations 重复
            if (item.Id == id)
            {
                // Any direction other than "up" moves the item down. Moving the first item up (2
                // to -1) or the last one down leaves the order unchanged.
                item.DictSort += direction == "up" ? -3 : 3;
            }
        }

        //重排兄弟类别顺序
        var list = items.OrderBy(o => o.DictSort).Select((o, i) => { o.DictSort = i + 1; return o; }).ToList();

        // After renumbering, the example becomes A 1, C 2, B 3, and every sibling row is rewritten
        // in one update.
        await Db.Updateable(list).ExecuteCommandAsync();
    }

}
