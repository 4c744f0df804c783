/*
 * Serves the menu tree and menu permissions over HTTP. Most endpoints forward to
 * GeneralController, with SysMenu filtering supplied by ApplyQueryConditions, while ChangeSysFlag
 * edits one loaded row directly. The two Granted endpoints share one flow: super users skip role
 * lookup, and other users resolve their role ids, then the menu ids of those roles, and that id
 * list limits which menus are returned.
 */
using OBTARIX.WebCore;
using OBTARIX.WebSystem.Entitys;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SqlSugar;
using System.ComponentModel.DataAnnotations;

namespace OBTARIX.WebSystem.Controllers;

/// <summary>
/// 系统菜单管理
/// </summary>
[Authorize]
[ApiExplorerSettings(GroupName = OpenApiGroup.Sys)]
public class SysMenuController : GeneralController<SysMenu, SysMenuQueryModel>
{
    /// <summary>
    /// Each filter is added only when its field is set: Title as a substring of Title, Keyword as a
    /// substring of Name rather than Title, and Status by equality; rows sort by OrderNo ascending.
    /// </summary>
    protected override ISugarQueryable<SysMenu> ApplyQueryConditions(ISugarQueryable<SysMenu> queryable, SysMenuQueryModel model)
    {
        return queryable
            .WhereIF(!string.IsNullOrEmpty(model.Title), t => t.Title.Contains(model.Title))
            .WhereIF(!string.IsNullOrEmpty(model.Keyword), t => t.Name.Contains(model.Keyword))
            .WhereIF(model.Status.HasValue, t => t.Status == model.Status)
            .OrderBy(o => o.OrderNo);
    }

    [HttpPost]
    public override async Task Save(SysMenu model)
    {
        await base.Save(model);
    }

    [HttpPut]
    public override async Task Status([FromQuery] long id, [FromQuery] bool status)
    {
        await base.Status(id, status);
    }

    /// <summary>
    /// 更改系统内置
    /// </summary>
    /// <param name="id"></param>
    /// <param name="sysFlag"></param>
    /// <returns></returns>
    [HttpPut]
    public async Task ChangeSysFlag([FromQuery] long id,[FromQuery] bool sysFlag)
    {
        //根据主键获取菜单
        var item = await this.Db.Queryable<SysMenu>().InSingleAsync(id);
        // Stops on a missing id, with this message, before any write.
        item.ThrowIfNull("菜单不存在");

        //菜单信息修改
        item.SysFlag = sysFlag;
        // Writes the whole loaded row back, so only SysFlag differs from what was read.
        await this.Db.Updateable(item).ExecuteCommandAsync();
    }

    [HttpDelete]
    public override async Task SafeDelete([FromQuery, Required(ErrorMessage = "菜单ID是必须的")] long id)
    {
        await base.SafeDelete(id);
    }

    /// <summary>
    /// 查询菜单
    /// </summary>
    /// <param name="paging"></param>
    /// <returns></returns>
    [HttpGet]
    public override async Task<PagingResult<SysMenu>> Page([FromQuery] SysMenuQueryModel paging)
    {
        return await base.Page(paging);
    }

    [HttpGet]
    public override async Task<List<SysMenu>> Tree([FromQuery] SysMenuQueryModel model, [FromQuery] long RootId = 0)
    {       
        return await base.Tree(model, RootId);
    }

    [HttpGet]
    public override async Task<SysMenu> Details([FromQuery] long id)
    {
        return await base.Details(id);
    }


    [HttpGet]
    [ActionRouteTemplate("Granted/Menu")]
    public async Task<List<SysMenu>> GrantedMenu()
    {
        // Super users go through the general Tree endpoint with an empty query model and no role
        // lookup.
        if (CurrentSuper)
        {
            return await Tree(new SysMenuQueryModel());
        }

        // Roles must be resolved first because the menu lookup takes their ids.
        var roleIds = await this.GetUserRoleIds(CurrentUserId.Value, true);
        var menuIds = await this.GetRoleMenuIds(roleIds, true);

        // Buttons are excluded, and rows are ordered by OrderNo before the tree is built from
        // ParentId with 0 as the root value; each granted id is boxed to object for the id-list
        // argument.
        var list = await Db.Queryable<SysMenu>()
            .Where(o => o.Type != MenuTypeEnum.Btn)
            .OrderBy(o => o.OrderNo)
            .ToTreeAsync(t => t.Children, t => t.ParentId, 0, [.. menuIds.Cast<object>()]);

        return list;
    }

    [HttpGet]
    [ActionRouteTemplate("Granted/Permission")]
    public async Task<List<string>> GrantedPermission()
    {
        if (CurrentSuper)
        {
            // Collects distinct, non-empty permission strings from menu and button rows, with no
            // role filter.
            return await Db.Queryable<SysMenu>()
            .Where(o => o.Type == MenuTypeEnum.Btn || o.Type == MenuTypeEnum.Menu)
            .Where(o => !string.IsNullOrEmpty(o.Permission))
            .Select(o => o.Permission)
            .Distinct()
            .ToListAsync();
        }
        var roleIds = await this.GetUserRoleIds(CurrentUserId.Value, true);
        var menuIds = await this.GetRoleMenuIds(roleIds, true);

        // Runs the same query as the super-user branch, plus a membership check on the granted
        // menu ids.
        var list = await Db.Queryable<SysMenu>()
            .Where(o => o.Type == MenuTypeEnum.Btn || o.Type == MenuTypeEnum.Menu)
            .Where(o => !string.IsNullOrEmpty(o.Permission))
            .Where(o => menuIds.Contains(o.Id))
            .Select(o => o.Permission)
            .Distinct()
            .ToListAsync();

        return list;
    }
}
