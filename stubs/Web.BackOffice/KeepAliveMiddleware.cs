// Stand-in for Umbraco.Cms.Web.BackOffice (Umbraco 13, not served here): the keep-alive ping, and the
// internal ControllerContextExtensions.InvokeAuthorizationFiltersForRequest that lives beside it.
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Umbraco.Cms.Web.BackOffice.Middleware
{
    public class KeepAliveMiddleware : IMiddleware
    {
        public async Task InvokeAsync(HttpContext context, RequestDelegate next)
        {
            if (context.Request.Path.StartsWithSegments("/api/keepalive/ping"))
            {
                await context.Response.WriteAsync("I'm alive");
                return;
            }

            await next(context);
        }
    }
}

namespace Umbraco.Cms.Web.BackOffice.Extensions
{
    internal static class ControllerContextExtensions
    {
        /// <summary>Runs the action's authorization filters; false when one of them sets a result.</summary>
        internal static async Task<bool> InvokeAuthorizationFiltersForRequest(this ControllerContext controllerContext, ActionContext actionContext)
        {
            // Umbraco's own method evaluates the action's authorization policies; this stub
            // instead runs the descriptor's filter objects in descriptor order, and creates each
            // filter factory's filter from the request services.
            var filters = actionContext.ActionDescriptor.FilterDescriptors
                .Select(x => x.Filter is IFilterFactory factory ? factory.CreateInstance(actionContext.HttpContext.RequestServices) : x.Filter)
                .ToList();
            var context = new AuthorizationFilterContext(actionContext, filters);
            foreach (var filter in filters)
            {
                if (filter is IAsyncAuthorizationFilter asyncFilter)
                {
                    await asyncFilter.OnAuthorizationAsync(context);
                }
                else if (filter is IAuthorizationFilter syncFilter)
                {
                    syncFilter.OnAuthorization(context);
                }

                if (context.Result is not null)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
