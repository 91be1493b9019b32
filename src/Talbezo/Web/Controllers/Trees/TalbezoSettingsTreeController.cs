/*
 * Registers a single-node tree in the back office settings section, under the settings group,
 * whose root opens a dashboard route instead of expanding into child nodes.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Events;
using Umbraco.Cms.Core.Models.ContentEditing;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Trees;
using Umbraco.Cms.Web.BackOffice.Controllers;
using Umbraco.Cms.Web.BackOffice.Trees;
using Umbraco.Cms.Web.Common.Attributes;
using Umbraco.Cms.Web.Common.ModelBinders;

namespace Talbezo.Web.Controllers.Trees
{
    [PluginController("Talbezo")]
    [Tree("settings", "talbezo-settings", TreeTitle = "Talbezo", SortOrder = 100, TreeGroup = "settingsGroup", IsSingleNodeTree = true)]
    public class TalbezoSettingsTreeController : TreeController
    {
        public TalbezoSettingsTreeController(ILocalizedTextService localizedTextService, UmbracoApiControllerTypeCollection umbracoApiControllerTypeCollection, IEventAggregator eventAggregator) : base(localizedTextService, umbracoApiControllerTypeCollection, eventAggregator)
        {
        }

        /// <summary>
        /// Starts from the default root node and changes it so that clicking it navigates to the
        /// dashboard route. Marking it childless and clearing its menu URL keeps it a lone,
        /// menu-less entry.
        /// </summary>
        protected override ActionResult<TreeNode> CreateRootNode(Microsoft.AspNetCore.Http.FormCollection queryStrings)
        {
            var rootResult = base.CreateRootNode(queryStrings);
            var root = rootResult.Value;
            root.RoutePath = "settings/talbezo-settings/dashboard";
            root.Icon = "icon-talbezo_k";
            root.HasChildren = false;
            root.MenuUrl = null;
            return root;
        }

        /// <summary>
        /// No actions menu is offered for any node.
        /// </summary>
        protected override ActionResult<MenuItemCollection> GetMenuForNode(string id, [ModelBinder(typeof(HttpQueryStringModelBinder))] FormCollection queryStrings) => null;

        /// <summary>
        /// Returns an empty collection for every id, which matches the root being marked as having
        /// no children.
        /// </summary>
        protected override ActionResult<TreeNodeCollection> GetTreeNodes(string id, [ModelBinder(typeof(HttpQueryStringModelBinder))] FormCollection queryStrings) => new TreeNodeCollection();
    }
}
