/*
 * Manages dictionaries and their items. Dictionary queries and CRUD go through the generic base
 * controller, and Details attaches the dictionary's item tree. AddDictItem and UpdateDictItem keep
 * all items of one dictionary on a single gapless DictSort sequence starting at 1, rewriting every
 * sibling on each change. DictItems publishes all enabled items of enabled dictionaries, without
 * login, as a tree of DTOs that carry their dictionary's type and tag flag.
 */
using Mapster;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using OBTARIX.WebCore;
using OBTARIX.WebSystem.Entitys;
using SqlSugar;

namespace OBTARIX.WebSystem.Controllers;

public class SysDictQueryModel : KeywordAndStatusPaging
{
    /// <summary>
    /// 按字典名称模糊查询
    /// </summary>
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// 按字典类型筛选
    /// </summary>
    public string DictType { get; set; } = string.Empty;
}

/// <summary>
/// 字典管理
/// </summary>
[Authorize]
[ApiExplorerSettings(GroupName = OpenApiGroup.Sys)]
public class SysDictController : GeneralController<SysDict, SysDictQueryModel>
{
    protected override ISugarQueryable<SysDict> ApplyQueryConditions(ISugarQueryable<SysDict> queryable, SysDictQueryModel model)
    {
        return queryable
            .WhereIF(!string.IsNullOrEmpty(model.Keyword), o => o.Name.Contains(model.Keyword) || o.Remark.Contains(model.Keyword))
            .WhereIF(!string.IsNullOrEmpty(model.Name), o => o.Name.Contains(model.Name))
            .WhereIF(!string.IsNullOrEmpty(model.DictType), o => o.DictType.StartsWith(model.DictType))
            .WhereIF(model.Status != null, o => o.Status == model.Status)
            .OrderByDescending(o => o.CreateTime);
    }

    [HttpGet]
    public override Task<PagingResult<SysDict>> Page([FromQuery] SysDictQueryModel paging)
    {
        return base.Page(paging);
    }

    /// <summary>
    /// 重写查询字典数据集合
    /// </summary>
    /// <param name="id">字典ID</param>
    /// <returns>字典数据</returns>
    [HttpGet]
    public override async Task<SysDict> Details([FromQuery] long id)
    {
        var data = await base.Details(id);
        data.ThrowIfNull( "字典不存在");
        //查询该字典下的字典项列表
        var items = await Db.Queryable<SysDictItem>()
            .Where(t => t.DictId == id)
            .OrderBy(t => t.DictSort)
            .ToTreeAsync();
        // Items arrive as a tree built by ToTreeAsync, with each level ordered by DictSort.
        data.Items = items;
        return data;
    }

    /// <summary>
    /// 保存分页筛选里的表单数据
    /// </summary>
    /// <param name="model">表单数据</param>
    [HttpPost]
    public override Task Save(SysDict model)
    {
        return base.Save(model);
    }

    /// <summary>
    /// 删除字典
    /// </summary>
    /// <param name="id">指定要删除的ID</param>
    [HttpDelete]
    public override Task Delete([FromQuery] long id)
    {
        return base.Delete(id);
    }

    /// <summary>
    /// 新增字典项
    /// </summary>
    /// <param name="id">字典ID</param>
    /// <param name="info">字典项表单数据</param>
    [HttpPost]
    public async Task AddDictItem([FromQuery, Required(ErrorMessage = "字典ID是必须的")] long id, SysDictItem info)
    {

        // InSingleAsync looks up by primary key and yields null when no row matches, which the
        // next check turns into an error.
        var dict = await Db.Queryable<SysDict>().InSingleAsync(id);

        if (dict == null)
        {
            throw new Exception("字典不存在，字典项添加失败");
        }

        //查询出所有兄弟列表
        List<SysDictItem> items = Db.Queryable<SysDictItem>().Where(o => o.DictId == dict.Id).OrderBy(o => o.DictSort).ToList();

        //重排兄弟类别顺序
        for (int i = 1; i <= items.Count; i++)
        {
            // Renumbers the existing items 1..n in their current order, closing gaps; for example,
            // sorts 2, 5, 9 become 1, 2, 3.
            items[i - 1].DictSort = i;
        }

        info.DictId = dict.Id;
        // The new item always goes last: with the three items above it gets DictSort 4, whatever
        // sort value the form sent.
        info.DictSort = items.Count + 1;

        // Siblings are written before the insert as two separate commands. Every item of the
        // dictionary counts as a sibling, whatever its level in the tree.
        await Db.Updateable(items).ExecuteCommandAsync();

        await Db.Insertable(info).ExecuteCommandAsync();
    }


    /// <summary>
    /// 更新字典项
    /// </summary>
    /// <param name="id">字典ID</param>
    /// <param name="info">字典项表单数据</param>
    [HttpPost]
    public async Task UpdateDictItem([FromQuery, Required(ErrorMessage = "字典ID是必须的")] long id, SysDictItem info)
    {

        var dict = await Db.Queryable<SysDict>().InSingleAsync(id);

        if (dict == null)
        {
            throw new Exception("字典不存在，字典项更新失败");
        }

        //查询出所有兄弟列表
        var items = Db.Queryable<SysDictItem>().Where(o => (o.DictId == dict.Id && o.Id != info.Id)).OrderBy(o => o.DictSort).ToList();
        // The edited item stays in the dictionary and goes in among its siblings at the position
        // its DictSort from the form asks for (1 is first, past the end is last).
        info.DictId = dict.Id;
        items.Insert(Math.Clamp(info.DictSort - 1, 0, items.Count), info);

        //重排兄弟类别顺序
        var list = items.Select((o, i) => { o.DictSort = i + 1; return o; }).ToList();

        // Before saving, the list is renumbered in that order: siblings 1, 2, 3 with a requested 2
        // give the order 1, edited, 2, 3, saved as 1 to 4. Every row is written, including the
        // edited item as sent.
        await Db.Updateable(list).ExecuteCommandAsync();
    }

    /// <summary>
    /// 【复杂接口】字典项查询的多级树结构接口
    /// </summary>
    /// <returns>字典数据</returns>
    [HttpGet]
    [AllowAnonymous]
    public async Task<List<SysDictItemDto>> DictItems()
    {
        // Only enabled dictionaries count; AllowAnonymous lets callers reach this endpoint without
        // the class-level authorization.
        var allDictTypes = await Db.Queryable<SysDict>().Where(t => t.Status).ToListAsync();
        var dictTypeMap = allDictTypes.ToDictionary(t => t.Id);
        var dictTypeIds = dictTypeMap.Keys.ToList();

        // Contains becomes an IN list over the enabled dictionary ids, which guarantees that every
        // item's DictId is a key of dictTypeMap when the items are mapped.
        var items = await Db.Queryable<SysDictItem>()
            .Where(o => o.Status)
            .Where(o => dictTypeIds.Contains(o.DictId))
            .OrderBy(t => t.DictId)
            .OrderBy(t => t.DictSort)
            .ToTreeAsync();

        // Only roots are mapped here; dictItemHandling walks each root's Children itself.
        return items.Select(dictItem => dictItemHandling(dictTypeMap, dictItem)).ToList();
    }

    /// <summary>
    /// 字典项处理
    /// </summary>
    /// <param name="dictTypeMap"></param>
    /// <param name="dictItem"></param>
    /// <returns></returns>
    private SysDictItemDto dictItemHandling(Dictionary<long, SysDict> dictTypeMap, SysDictItem dictItem)
    {
        var parent = dictTypeMap[dictItem.DictId];
        // Mapster copies matching properties by name; DictType, HasTag and Children are then set
        // by hand.
        var re =  dictItem.Adapt<SysDictItemDto>();
        re.HasTag = parent.HasTag;
        re.DictType = parent.DictType;
        re.EmptyStringToNull();

        // Recurses depth-first; a null Children stays null in the DTO instead of becoming an empty
        // list.
        re.Children = dictItem.Children?.Select(p => dictItemHandling(dictTypeMap, p)).ToList();

        return re;
    }



    /// <summary>
    /// Client-facing shape of one dictionary item, with the owning dictionary's type and tag flag
    /// copied onto every node.
    /// </summary>
    public class SysDictItemDto
    {
        /// <summary>
        /// 字典类型
        /// </summary>
        public string DictType { get; set; }
        /// <summary>
        /// 显示文字
        /// </summary>
        public string DictLabel { get; set; }
        /// <summary>
        /// 字典值
        /// </summary>
        public string DictValue { get; set; }
        /// <summary>
        /// 显示顺序
        /// </summary>
        public int DictSort { get; set; }

        /// <summary>
        /// 字段是否呈现标签模式
        /// </summary>
        public bool HasTag { get; set; }
        /// <summary>
        /// 颜色
        /// </summary>
        public string? Color { get; set; }
        /// <summary>
        /// 标签样式
        /// </summary>
        public string? ClassSetting { get; set; }
        /// <summary>
        /// 自定义样式
        /// </summary>
        public string? StyleSetting { get; set; }
        /// <summary>
        /// 扩展数据
        /// </summary>
        public string? ExtData { get; set; }

        public List<SysDictItemDto>? Children { get; set; }
    }
}
