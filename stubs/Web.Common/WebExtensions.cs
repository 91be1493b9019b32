// Stand-in for Umbraco.Cms.Web.Common (Umbraco 13, not served here): the extensions the project calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Routing;

namespace Umbraco.Extensions;

public static class WebExtensions
{
    public static string GetControllerName(this Type controllerType)
        => controllerType.Name.EndsWith("Controller") ? controllerType.Name[..^"Controller".Length] : controllerType.Name;

    /// <summary>The URL of the controller's actions, without the action name.</summary>
    public static string GetUmbracoApiServiceBaseUrl<T>(this LinkGenerator linkGenerator, Expression<Func<T, object>> methodSelector)
        where T : ControllerBase
    {
        var action = ((MethodCallExpression)methodSelector.Body).Method.Name;
        var area = typeof(T).GetCustomAttribute<AreaAttribute>()?.RouteValue;
        var url = linkGenerator.GetPathByAction(action, typeof(T).GetControllerName(), new { area });
        return url?[..^action.Length];
    }

    public static IDictionary<string, object> ToErrorDictionary(this ModelStateDictionary modelState)
        => modelState
            .Where(x => x.Value.Errors.Count > 0)
            .ToDictionary(x => x.Key, x => (object)x.Value.Errors.Select(e => e.ErrorMessage).ToArray());
}
