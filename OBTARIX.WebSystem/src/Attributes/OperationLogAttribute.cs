/*
 * Marks a method or class for operation logging, with an optional description and action. It may
 * appear once per target and is not inherited by derived classes or by overrides.
 */
namespace OBTARIX.WebSystem.Attributes;

/// <summary>
/// 操作日志-特性
/// </summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
public class OperationLogAttribute : Attribute
{
    /// <summary>
    /// 构造函数
    /// </summary>
    public OperationLogAttribute() { }

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="description">描述</param>
    public OperationLogAttribute(string description)
    {
        // With only a description, Action keeps the enum's default value. The parameterless
        // constructor leaves Description null.
        Description = description;
    }

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="description">描述</param>
    /// <param name="action">方法枚举</param>
    public OperationLogAttribute(string description, OperationActionEnum action)
    {
        Description = description;
        Action = action;
    }

    /// <summary>
    /// 获取或设置 方法枚举
    /// </summary>
    public OperationActionEnum Action { get; set; }

    /// <summary>
    /// 获取或设置 描述
    /// </summary>
    public string Description { get; set; } = null!;
}
