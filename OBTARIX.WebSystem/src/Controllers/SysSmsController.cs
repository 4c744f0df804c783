using OBTARIX.WebCore;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace OBTARIX.WebSystem.Controllers;

/// <summary>
/// 短信
/// </summary>
[Authorize]
[ApiExplorerSettings(GroupName = OpenApiGroup.Sys)]
public class SysSmsController : GeneralController
{
    /// <summary>
    /// 短信记录
    /// </summary>
    [HttpGet]
    public void Page()
    {

    }

    /// <summary>
    /// 发送短信
    /// </summary>
    [HttpPost]
    public void Send()
    {

    }
}
