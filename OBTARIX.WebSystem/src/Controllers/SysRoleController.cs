/*
 * Manages roles and their menu bindings. Standard CRUD goes through GeneralController with a
 * keyword filter. BindMenu replaces a role's whole menu set inside a transaction, and GetBindMenu
 * reads that set back as strings.
 */
using OBTARIX.WebCore;
using OBTARIX.WebSystem.Entitys;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SqlSugar;

namespace OBTARIX.WebSystem.Controllers;

/// <summary>
/// 角色Api
/// </summary>
[Authorize]
[ApiExplorerSettings(GroupName = OpenApiGroup.Sys)]
public class SysRoleController : GeneralController<SysRole, KeywordPaging>
{
    /// <summary>
    /// Keyword matches Name or Remark; no ordering is applied here.
    /// </summary>
    protected override ISugarQueryable<SysRole> ApplyQueryConditions(ISugarQueryable<SysRole> queryable, KeywordPaging model)
    {
        return queryable.WhereIF(!string.IsNullOrEmpty(model.Keyword), o => o.Name.Contains(model.Keyword)
                                                                            || o.Remark.Contains(model.Keyword));
    }
    [HttpGet]
    public override async Task<PagingResult<SysRole>> Page([FromQuery] KeywordPaging paging)
    {
        return await base.Page(paging);
    }

    [HttpGet]
    public override async Task<List<SysRole>> List([FromQuery] KeywordPaging model)
    {
        return await base.List(model);
    }

    [HttpPost]
    public override async Task Save(SysRole model)
    {
        await base.Save(model);
    }

    [HttpPut]
    public override async Task Status([FromQuery] long id, [FromQuery] bool status)
    {
        await base.Status(id, status);
    }

    [HttpDelete]
    public override async Task SafeDelete([FromQuery] long id)
    {
        await base.SafeDelete(id);
    }

    [HttpPost]
    public async Task BindMenu([FromQuery] long roleId, List<long> menuIds)
    {
        try
        {
            // Delete and insert share one transaction, so a failed insert rolls back the delete
            // and leaves the previous bindings in place.
            Db.Ado.BeginTran();

            // Existing bindings are dropped first, so the call replaces the set instead of adding
            // to it; an empty list leaves the role with no menus.
            await Db.Deleteable<SysRoleMenu>().Where(t => t.RoleId == roleId).ExecuteCommandAsync();

            if (menuIds.Count > 0)
            {
                var bindInfo = menuIds.Select(id => new SysRoleMenu
                {
                    RoleId = roleId,
                    MenuId = id
                }).ToList();

                await Db.Insertable(bindInfo).ExecuteCommandAsync();
            }

            Db.Ado.CommitTran();

            // Runs only after the commit, so it reads the new bindings; its result is not used.
            await this.GetRoleMenuIds(roleId, false);
        }
        catch (Exception ex)
        {
            Db.Ado.RollbackTran();
            throw ex;
        }
    }

    [HttpGet]
    public async Task<List<string>> GetBindMenu([FromQuery] long roleId)
    {
        // Menu ids come back as strings, so id 42 becomes "42".
        return await Db.Queryable<SysRoleMenu>().Where(o => o.RoleId == roleId).Select(o => o.MenuId.ToString()).ToListAsync();
    }
}
