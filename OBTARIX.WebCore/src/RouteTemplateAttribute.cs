/*
 * Route attributes that build absolute "/api/..." templates. Because each template starts with
 * "/", ASP.NET Core does not combine it with a route set on the controller.
 */
using System;

using Microsoft.AspNetCore.Mvc;

namespace OBTARIX.WebCore;

[AttributeUsage( AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
public class ControllerRouteTemplateAttribute : RouteAttribute
{
    public ControllerRouteTemplateAttribute() : base( Constants.DefaultRouteTemplate )
    {
    }

    /// <summary>
    /// The name is used as written: "user" gives "/api/user". Likewise, on a UserController,
    /// ActionRouteTemplate("list") gives "/api/User/list".
    /// </summary>
    public ControllerRouteTemplateAttribute( string controllerName ) : base( "/api/" + controllerName )
    {
    }
}

[AttributeUsage( AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false, Inherited = true )]
public class ActionRouteTemplateAttribute : RouteAttribute
{
    public ActionRouteTemplateAttribute() : base( "/api/[controller]/[action]" )
    {
    }

    public ActionRouteTemplateAttribute( string actionName ) : base( "/api/[controller]/" + actionName )
    {
    }
}
