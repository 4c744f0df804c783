/*
 * Exposes data-permission scope records through the shared generic controller, adding only query
 * filters and HTTP routes. Keyword search matches name or remark, while DictType and DictValue
 * must match exactly, and the newest records come first. Page, list, save and soft delete forward
 * straight to the base class with the verbs set here.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using OBTARIX.WebCore;
using OBTARIX.WebSystem.Entitys;
using SqlSugar;

namespace OBTARIX.WebSystem.Controllers;

/// <summary>
/// 用于DataScope是自定义的数据权限接口
/// </summary>
public class SysDataScopeQueryModel : KeywordPaging
{
    public string DictType { get; set; } = string.Empty;
    public string DictValue { get; set; } = string.Empty;
}

/// <summary>
/// 数据权限管理
/// </summary>
[Authorize]
[ApiExplorerSettings(GroupName = OpenApiGroup.Sys)]
public class SysDataScopeController : GeneralController<SysDataScope, SysDataScopeQueryModel>
{

    protected override ISugarQueryable<SysDataScope> ApplyQueryConditions(ISugarQueryable<SysDataScope> queryable, SysDataScopeQueryModel model)
    {
        // Each WhereIF applies only when its field is non-empty, so an empty query model returns
        // every scope that is not soft-deleted.
        return queryable
            .WhereIF(!string.IsNullOrEmpty(model.Keyword), t => t.Name.Contains(model.Keyword) || t.Remark.Contains(model.Keyword))
            .WhereIF(!string.IsNullOrEmpty(model.DictType), t => t.DictType == model.DictType)
            .WhereIF(!string.IsNullOrEmpty(model.DictValue), t => t.DictValue == model.DictValue)
            .OrderByDescending(t => t.CreateTime);
    }

    [HttpGet]
    public override Task<PagingResult<SysDataScope>> Page([FromQuery] SysDataScopeQueryModel paging)
    {
        return base.Page(paging);
    }

    [HttpGet]
    public override Task<List<SysDataScope>> List([FromQuery] SysDataScopeQueryModel model)
    {
        return base.List(model);
    }

    [HttpPost]
    public override Task Save(SysDataScope model)
    {
        return base.Save(model);
    }

    [HttpDelete]
    public override Task SafeDelete([FromQuery] long id)
    {
        return base.SafeDelete(id);
    }

}
