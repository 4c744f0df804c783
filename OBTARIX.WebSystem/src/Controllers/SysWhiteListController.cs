/*
 * Serves the admin endpoints for request path records that skip token checks, on top of
 * GeneralController. Page only narrows the query through ApplyQueryConditions. Every write checks
 * for a super administrator, runs the base operation, then calls Reset on the
 * WhiteListContextHook.
 */
using OBTARIX.WebCore;
using OBTARIX.WebSystem.Common;
using OBTARIX.WebSystem.Entitys;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SqlSugar;

namespace OBTARIX.WebSystem.Controllers;

/// <summary>
/// 白名单管理
/// </summary>
[Authorize]
[ApiExplorerSettings(GroupName = OpenApiGroup.Sys)]
public class SysWhiteListController : GeneralController<SysWhiteList, SysWhiteListQueryModel>
{
    /// <summary>
    /// Resolved again on each access as the first registered IMessageReceivedContextHook that is a
    /// WhiteListContextHook. When none is registered it is null, and the Reset calls below throw
    /// NullReferenceException.
    /// </summary>
    private WhiteListContextHook? whiteListContextHook
        => this.GetServices<IMessageReceivedContextHook>().FirstOrDefault(p => p is WhiteListContextHook) as WhiteListContextHook;

    protected override ISugarQueryable<SysWhiteList> ApplyQueryConditions(ISugarQueryable<SysWhiteList> queryable, SysWhiteListQueryModel model)
    {
        // Each filter applies only when its field is set. Path must match exactly, while Keyword
        // may be any part of Path or Remark, e.g. "user" matches "/api/user/list". An empty model
        // returns every row.
        return queryable.WhereIF(!string.IsNullOrEmpty(model.Path), t => t.Path == model.Path)
                        .WhereIF(!string.IsNullOrEmpty(model.Keyword), t => t.Path.Contains(model.Keyword) || t.Remark.Contains(model.Keyword))
                        .WhereIF(model.Status.HasValue, t => t.Status == model.Status);
    }
    /// <summary>
    /// 分页列表
    /// </summary>
    /// <param name="paging"></param>
    /// <returns></returns>
    [HttpGet]
    public override Task<PagingResult<SysWhiteList>> Page([FromQuery] SysWhiteListQueryModel paging) => base.Page(paging);

    /// <summary>
    /// 保存
    /// </summary>
    /// <param name="model"></param>
    /// <returns></returns>
    [HttpPost]
    public override async Task Save(SysWhiteList model)
    {
        if (CurrentSuper == false) { throw new Exception("仅允许超级管理员操作"); }
        // Another row with the same Path counts whatever its status, and the flag reaches
        // ThrowIfCondition before base.Save runs; the row being saved is left out.
        var existsFlag = await Db.Queryable<SysWhiteList>().AnyAsync(o => o.Path == model.Path && o.Id != model.Id);
        existsFlag.ThrowIfCondition(true, $"{model.Path}已存在创建失败");
        await base.Save(model);
        // Reset runs only once the base write has returned.
        await whiteListContextHook!.Reset();
    }

    /// <summary>
    /// 设置状态
    /// </summary>
    /// <param name="id"></param>
    /// <param name="status"></param>
    /// <returns></returns>
    [HttpPut]
    public override async Task Status([FromQuery] long id, [FromQuery] bool status)
    {
        if (CurrentSuper == false) { throw new Exception("仅允许超级管理员操作"); }
        await base.Status(id, status);
        await whiteListContextHook!.Reset();
    }

    /// <summary>
    /// 删除记录
    /// </summary>
    /// <param name="id">编号</param>
    [HttpDelete]
    public override async Task Delete([FromQuery] long id)
    {
        if (CurrentSuper == false) { throw new Exception("仅允许超级管理员操作"); }
        await base.Delete(id);
        await whiteListContextHook!.Reset();
    }
}
