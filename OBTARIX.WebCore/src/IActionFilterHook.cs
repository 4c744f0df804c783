using Microsoft.AspNetCore.Mvc.Filters;

namespace OBTARIX.WebCore;

/// <summary>
/// Runs around every controller action, in the Order of its DependencyInjectionAttribute.
/// </summary>
public interface IActionFilterHook
{
	Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next);
}
