using Microsoft.AspNetCore.Mvc.ApplicationModels;

namespace OBTARIX.WebCore;

/// <summary>
/// Keeps a base controller action out of routing and the API docs. An override in a derived
/// controller does not inherit it, so an overridden action is served with the verb it declares.
/// </summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
public class IgnoreApiExplorerAttribute : Attribute, IActionModelConvention
{
	public void Apply(ActionModel action) => action.Controller.Actions.Remove(action);
}
