namespace OBTARIX.WebSystem.Attributes;

/// <summary>
/// 不用操作日志-特性
/// </summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Class)]
public class NonUseOperationLogAttribute : Attribute
{
    /// <summary>
    /// 构造函数
    /// </summary>
    public NonUseOperationLogAttribute() { }
}
