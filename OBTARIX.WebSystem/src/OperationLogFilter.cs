/*
 * Writes the operation log. While sys_oplog is True, an action whose endpoint carries
 * [OperationLog] (on the action or its controller) and no [NonUseOperationLog] gets its own
 * IOperationLogMetadata, seeded from the attribute, that AttachOperationLog may change; once the
 * action has run, one SysOperationLog row records it, the caller's address and user agent, and
 * whether it succeeded.
 */
using Microsoft.AspNetCore.Mvc.Filters;
using OBTARIX.WebSystem.Attributes;

namespace OBTARIX.WebSystem;

/// <summary>
/// 操作日志记录
/// </summary>
[DependencyInjection(AsType = typeof(IActionFilterHook), Order = 1)]
public class OperationLogFilter : IActionFilterHook
{
    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        var endpoint = context.HttpContext.GetEndpoint();
        var attribute = endpoint?.Metadata.GetMetadata<OperationLogAttribute>();
        if (attribute == null || endpoint!.Metadata.GetMetadata<NonUseOperationLogAttribute>() != null ||
            context.Controller is not GeneralController controller ||
            !(await controller.GetConfigAsync(CachePrefix.SysOpLog)).ToSafeBool())
        {
            await next();
            return;
        }

        // 每个请求一份可修改的日志信息，不改动共享的特性实例
        var metadata = new OperationLogMetadata { Action = attribute.Action, Description = attribute.Description };
        context.HttpContext.SetEndpoint(new Endpoint(endpoint.RequestDelegate,
            new EndpointMetadataCollection(endpoint.Metadata.Append(metadata)), endpoint.DisplayName));

        var executed = await next();

        await controller.Db.Insertable(new SysOperationLog
        {
            Action = metadata.Action,
            Description = metadata.Description,
            DataId = metadata.DataId,
            IpAddress = context.HttpContext.Connection.RemoteIpAddress?.ToString(),
            UserAgent = context.HttpContext.Request.Headers.UserAgent.ToString(),
            Status = executed.Exception == null
        }).ExecuteCommandAsync();
    }

    private sealed class OperationLogMetadata : IOperationLogMetadata
    {
        public OperationActionEnum Action { get; set; }
        public string? Description { get; set; }
        public string? DataId { get; set; }
        public void ChangeAction(OperationActionEnum action) => Action = action;
        public void ChangeDescription(string description) => Description = description;
        public void ChangeDataId(string dataId) => DataId = dataId;
    }
}
