using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Events;
using Umbraco.Cms.Core.Notifications;
using Umbraco.Extensions;
using Talbezo.Configuration.Builders.VirtualSubTrees;
using Talbezo.Configuration;
using Talbezo.Helpers;
using Umbraco.Cms.Core.Trees;
using System.Web;
using Umbraco.Cms.Web.BackOffice.Extensions;
using Microsoft.AspNetCore.Mvc;
using Umbraco.Cms.Core.Security;
using Umbraco.Cms.Core.Models.Membership;
using Talbezo.Web.Controllers.Trees;
using Umbraco.Cms.Web.BackOffice.Trees;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Talbezo.Web.Controllers;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Primitives;
using Umbraco.Cms.Web.BackOffice.Middleware;

namespace Talbezo.Web.Events.Handlers
{
    /// <summary>
    /// Handles the TreeNodesRendering notification in order to inject the virtual sub trees.
    /// </summary>
    public class InjectTalbezoVirtualSubTrees : INotificationAsyncHandler<TreeNodesRenderingNotification>
    {
        private readonly Lazy<TalbezoConfig> _talbezoConfig;
        private readonly IBackOfficeSecurityAccessor _backOfficeSecurityAccessor;
        private readonly IEnumerable<ITalbezoTreeHelper> _treeHelpers;
        private readonly ScopedExecutionContext _scopedContext;
        private readonly IActionDescriptorCollectionProvider _actionDescriptorCollectionProvider;
        private readonly IControllerFactory _controllerFactory;
        private readonly IHttpContextAccessor _httpContextAccessor;

        public InjectTalbezoVirtualSubTrees(Lazy<TalbezoConfig> talbezoConfig, IBackOfficeSecurityAccessor backOfficeSecurityAccessor, IEnumerable<ITalbezoTreeHelper> treeHelpers, ScopedExecutionContext scopedContext, IActionDescriptorCollectionProvider actionDescriptorCollectionProvider, IControllerFactory controllerFactory, IHttpContextAccessor httpContextAccessor)
        {
            _talbezoConfig = talbezoConfig;
            _backOfficeSecurityAccessor = backOfficeSecurityAccessor;
            _treeHelpers = treeHelpers;
            _scopedContext = scopedContext;
            _actionDescriptorCollectionProvider = actionDescriptorCollectionProvider;
            _controllerFactory = controllerFactory;
            _httpContextAccessor = httpContextAccessor;
        }

        /// <summary>
        /// Handles the TreeNodesRendering notification in order to inject the virtual sub trees.
        /// </summary>
        /// <param name="notification">Notification class that is sent when tree nodes are to be rendered</param>
        /// <returns>A completed task when all notification handling has completed.</returns>
        public async Task HandleAsync(TreeNodesRenderingNotification notification, CancellationToken cancellationToken)
        {
            // If there are no virtual sub trees configured in Talbezo, we can just skip.
            if (_talbezoConfig.Value.VirtualSubTrees.Count == 0)
            {
                return;
            }

            // If the tree is being rendered as a dialog, skip, because we don't want to put phoney nodes in umbraco dialogs
            if (IsDialog(notification.QueryString))
            {
                return;
            }

            // First, we need the umbraco section/application sectionAlias for this notification
            if (!notification.QueryString.TryGetValue("application", out var sectionAlias))
            {
                return;
            }

            // Locate all the talbezo virtual sub tree configurations for this section and tree, and apply the visibility expressions.
            // We can then inject a single node for each of these, using data from the Talbezo tree controller's GetNodes endpoint
            await _scopedContext.ExecuteAsync(async (services, cancellationToken) =>
            {
                var ctx = new TalbezoVirtualSubTreeFilterContext() { Source = new TalbezoNodeContext() { Id = notification.Id, SectionAlias = sectionAlias, TreeAlias = notification.TreeAlias, QueryString = notification.QueryString }, UserGroups = GetCurrentUserGroups(), ServiceProvider = services };

                // Configurations with no items, or with no visibility expression, are never
                // injected.
                foreach (var item in _talbezoConfig.Value.VirtualSubTrees.Values.Where(x => x.Items.Count > 0 && x.SectionAlias == sectionAlias && x.TreeAlias == notification.TreeAlias && x.VisibilityExpression != null && x.VisibilityExpression.Invoke(ctx)))
                {
                    // The first helper registered for this tree alias maps the node id to a unique
                    // id. With no helper, or a null result, the raw notification id is used.
                    var apiControllerId = _treeHelpers.FirstOrDefault(x => x.TreeAlias == notification.TreeAlias)?.GetUniqueId(notification.Id, notification.QueryString) ?? notification.Id;

                    // ToDictionary builds a new dictionary, so the edits below never change the
                    // notification's own query string.
                    var queryValues = notification.QueryString?.ToDictionary(x => x.Key, x => x.Value) ?? new Dictionary<string, StringValues>();
                    // The id is cleared so the tree controller builds the sub tree from its root
                    // rather than from the node being expanded.
                    queryValues["id"] = StringValues.Empty;
                    queryValues["kvst"] = item.Alias;
                    // For example, section "content", tree "content" and id "1234" give
                    // "content__content__1234".
                    queryValues["parentTreeId"] = item.SectionAlias + "__" + item.TreeAlias + "__" + apiControllerId;
                    var querystring = new FormCollection(queryValues);

                    // The result either holds the controller in Value or a non-controller result
                    // in Result, never both.
                    var treeNodeCollectionResult = await GetApiControllerProxy(typeof(TalbezoTreeController), "GetNodes", querystring);

                    TreeNodeCollection? nodes;
                    if (treeNodeCollectionResult.Result is not null)
                    {
                        // A non-null Result means the proxy returned something other than a
                        // controller, such as a ForbidResult. That only yields nodes if it wraps a
                        // TreeNodeCollection; otherwise nodes stays null and nothing is injected
                        // for this item.
                        nodes = ((object)treeNodeCollectionResult.Result as ActionResult<TreeNodeCollection>)?.Value;
                    }
                    else
                    {
                        var treeController = (TreeControllerBase?)treeNodeCollectionResult.Value;
                        // The controller is asked for the root of the virtual sub tree. The
                        // rewritten querystring, not the notification's own, tells it which sub
                        // tree and which parent node to serve.
                        nodes = treeController is not null ? (await treeController.GetNodes(Constants.System.RootString, querystring)).Value : null;
                    }

                    if (nodes is not null)
                    {
                        var inserted = false;
                        // Without a relative position, Ordinal is used directly as the index.
                        // FindIndex returns -1 when no node matches, which falls through to
                        // appending.
                        var relativeToIndex = item.RelativePosition != null ? notification.Nodes.FindIndex(item.RelativePosition.MatchExp) : item.Ordinal;
                        if (relativeToIndex != -1) // Item in collection found
                        {
                            if (item.RelativePosition != null && item.RelativePosition.Type == TalbezoRelativePositionType.After) // insert *after* the element in the collection
                            {
                                relativeToIndex++;
                            }

                            // For example, with 3 nodes and an After match at index 2, the index
                            // becomes 3. That is not below Count, so the nodes are appended, which
                            // puts them in the same place.
                            if (relativeToIndex < notification.Nodes.Count) // insert *before* the element in the collection, or if the item was the end of the collection and relativePosition was after, we already incremented the index to the end of the collection
                            {
                                notification.Nodes.InsertRange(relativeToIndex, nodes);
                                inserted = true;
                            }
                        }

                        if (!inserted)
                        {
                            notification.Nodes.AddRange(nodes); // item not found or outside of the length of the collection, so *after* the last element.
                        }
                    }
                }

                // This second pass runs after injection and evaluates each childless node as its
                // own source. The node is marked expandable if any virtual sub tree would be
                // visible beneath it, and this includes nodes injected above.
                foreach (var node in notification.Nodes.Where(x => !x.HasChildren))
                {
                    var nodeCtx = new TalbezoVirtualSubTreeFilterContext() { Source = new TalbezoNodeContext() { Id = node.Id?.ToString(), SectionAlias = sectionAlias, TreeAlias = notification.TreeAlias, QueryString = notification.QueryString }, UserGroups = GetCurrentUserGroups(), ServiceProvider = services };

                    if (_talbezoConfig.Value.VirtualSubTrees.Values.Any(x => x.Items.Count > 0 && x.SectionAlias == sectionAlias && x.TreeAlias == notification.TreeAlias && x.VisibilityExpression != null && x.VisibilityExpression.Invoke(nodeCtx)))
                    {
                        node.HasChildren = true;
                    }
                }
            });
        }

        /// <summary>
        /// Checks if querystring indicates the tree is being shown as a dialog (e.g. when opening a tree via the icon while hovering a tree item.
        /// </summary>
        /// <param name="queryStrings">QueryStrings of the tree rendering notification</param>
        /// <returns>True of see if the tree is being shown as a dialog, else false.</returns>
        protected bool IsDialog(FormCollection queryStrings) =>
            queryStrings.TryGetValue("use", out var useValue) && useValue == "dialog";

        /// <summary>
        /// Get the current user groups.
        /// </summary>
        private IEnumerable<IReadOnlyUserGroup> GetCurrentUserGroups()
        {
            // get the user
            var currentUser = _backOfficeSecurityAccessor?.BackOfficeSecurity?.CurrentUser;
            // With no back office user, expressions receive an empty group list rather than null.
            return currentUser is not null ? currentUser.Groups : Enumerable.Empty<IReadOnlyUserGroup>();
        }

        /// <summary>
        /// Creates the requested controller for the given action and runs its authorization filters
        /// </summary>
        /// <returns>The controller, or a forbid result when authorization fails</returns>
        private async Task<ActionResult<object>> GetApiControllerProxy(Type controllerType, string action, FormCollection? querystring)
        {
            // Fake an HttpContext, routeData, actionDescriptor, actionContext and controller context,
            // so we can then instantiate the controller via the controller factory and call the action we require.
            var controllerName = controllerType.GetControllerName(); // Get the name of the controller type minus the suffix
            var routeData = new RouteData(new RouteValueDictionary { ["action"] = action, ["controller"] = controllerName });
            if (querystring is not null) // Add in querystring (as route data), where applicable
            {
                foreach (var kvp in querystring) {
                    // Querystring keys overwrite existing route values of the same name, including
                    // "action" and "controller".
                    routeData.Values[kvp.Key] = kvp.Value;
                }
            }
            // First throws InvalidOperationException when no action descriptor matches. The
            // controller name comparison is case-sensitive.
            var actionDescriptor = _actionDescriptorCollectionProvider.ActionDescriptors.Items.OfType<ControllerActionDescriptor>().First(x => x.ControllerName.Equals(controllerName) && x.ActionName == action);
            // The context reuses the current request's HttpContext, so this must run inside a
            // request.
            var actionContext = new ActionContext(_httpContextAccessor.HttpContext, routeData, actionDescriptor);
            var controllerContext = new ControllerContext(actionContext);
            var controller = (ControllerBase)_controllerFactory.CreateController(controllerContext);

            // Perform authorization
            // This is a workaround until we can use the official/public API for this at: https://github.com/umbraco/Umbraco-CMS/pull/16122/files#r1874090161
            var method = typeof(KeepAliveMiddleware).Assembly.GetType("Umbraco.Cms.Web.BackOffice.Extensions.ControllerContextExtensions")?.GetMethod("InvokeAuthorizationFiltersForRequest", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
            if (method != null)
            {
                // The invoked method returns Task<bool>, and false means the current user is not
                // authorized for this action.
                if (!await (Task<bool>)method.Invoke(null, new object[] { controller.ControllerContext, actionContext })!)
                {
                    return new ForbidResult();
                }
            }

            return controller;
        }
    }
}
