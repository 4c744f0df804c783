/*
 * Describes the per-request log data that OperationLogFilter attaches to the endpoint and writes
 * to SysOperationLog once the action finishes.
 */
namespace OBTARIX.WebSystem;

/// <summary>
/// 当前请求的操作日志信息，可由 AttachOperationLog 修改
/// </summary>
public interface IOperationLogMetadata
{
    OperationActionEnum Action { get; }
    string? Description { get; }
    string? DataId { get; }
    void ChangeAction(OperationActionEnum action);
    void ChangeDescription(string description);
    void ChangeDataId(string dataId);
}
