/*
 * Gives read-only paging and detail lookups over operation log records. SysOperationLogQueryModel
 * carries the optional filters, and ApplyQueryConditions turns them into a query.
 */
using OBTARIX.WebCore;
using OBTARIX.WebSystem.Entitys;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SqlSugar;

namespace OBTARIX.WebSystem.Controllers;

/// <summary>
/// 操作日志查询模型
/// </summary>
public class SysOperationLogQueryModel : KeywordAndStatusPaging
{
    /// <summary>
    /// 操作类型
    /// </summary>
    public OperationActionEnum? Action { get; set; }

    /// <summary>
    /// 数据ID
    /// </summary>
    public string DataId { get; set; } = string.Empty;

    /// <summary>
    /// 操作人
    /// </summary>
    public long? CreateUserId { get; set; }

    /// <summary>
    /// 操作人名称
    /// </summary>
    public string CreateUserName { get; set; } = string.Empty;
}

/// <summary>
/// 操作日志Api
/// </summary>
[Authorize]
[ApiExplorerSettings(GroupName = OpenApiGroup.Sys)]
public class SysOperationLogController : GeneralController<SysOperationLog, SysOperationLogQueryModel>
{
    /// <summary>
    /// Keyword is matched as a substring of IP address, description or user agent, and
    /// CreateUserName also as a substring. DataId must match exactly, and Status, Action and
    /// CreateUserId by equality. Each filter applies only when supplied, and results come newest
    /// first.
    /// </summary>
    protected override ISugarQueryable<SysOperationLog> ApplyQueryConditions(ISugarQueryable<SysOperationLog> queryable, SysOperationLogQueryModel model)
    {
        // SplitTable makes the query read across the log's split tables instead of a single table.
        return queryable
               .WhereIF(!model.Keyword.IsNullOrEmpty(), t => t.IpAddress.Contains(model.Keyword) || t.Description.Contains(model.Keyword) || t.UserAgent.Contains(model.Keyword))
               .WhereIF(model.Status.HasValue, t => t.Status == model.Status)
               .WhereIF(model.Action.HasValue, t => t.Action == model.Action)
               .WhereIF(!model.DataId.IsNullOrEmpty(), t => t.DataId == model.DataId)
               .WhereIF(model.CreateUserId.HasValue, t => t.CreateUserId == model.CreateUserId)
               .WhereIF(!model.CreateUserName.IsNullOrEmpty(), t => t.CreateUserName.Contains(model.CreateUserName))
               .OrderByDescending(t => t.CreateTime)
               .SplitTable();
    }

    [HttpGet]
    public override async Task<PagingResult<SysOperationLog>> Page([FromQuery] SysOperationLogQueryModel paging)
    {
         return await base.Page(paging);
    }

    [HttpGet]
    public override Task<SysOperationLog> Details([FromQuery] long id)
    {
        return base.Details(id);
    }
}
