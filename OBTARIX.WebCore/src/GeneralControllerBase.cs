using Microsoft.AspNetCore.Mvc;
using SqlSugar;

namespace OBTARIX.WebCore;

/// <summary>
/// Base of every controller: routes /api/{controller}/{action}, and the data layer, cache,
/// configuration and caller's claims that actions use.
/// </summary>
[ApiController]
[ActionRouteTemplate]
public abstract class GeneralController : ControllerBase
{
	public ISqlSugarClient Db => this.GetRequiredService<ISqlSugarClient>();

	public IUnifiedCache Cache => this.GetRequiredService<IUnifiedCache>();

	public IConfiguration Config => this.GetRequiredService<IConfiguration>();

	public long? CurrentUserId => User.Claims.GetUserId();

	public bool CurrentSuper => User.Claims.GetSuper();

	public string CurrentIdentifier => User.Claims.GetIdentifier();
}
