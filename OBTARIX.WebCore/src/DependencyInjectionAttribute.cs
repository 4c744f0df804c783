/*
 * Class attribute describing how a service is registered: an optional service type to register it
 * as, a lifetime, and an order number.
 */
using System;

using Microsoft.Extensions.DependencyInjection;

namespace OBTARIX.WebCore;

/// <summary>
/// 注入当前服务
/// </summary>
[AttributeUsage( AttributeTargets.Class, AllowMultiple = false, Inherited = false )]
public sealed class DependencyInjectionAttribute : Attribute
{
    /// <summary>
    /// 指定接口类型
    /// </summary>
    public Type AsType { get; set; }

    /// <summary>
    /// Scoped unless set, meaning one instance per request scope.
    /// </summary>
    public ServiceLifetime Lifetime { get; set; } = ServiceLifetime.Scoped;

    /// <summary>
    /// 获取或设置 注入顺序
    /// </summary>
    public int Order { get; set; } = 0;
}
