/*
 * Serves a back-office tree whose section and tree are chosen per request from the "application"
 * and "tree" query values, then builds the root node, child nodes, single entity nodes and context
 * menus from the matching configuration. SectionConfig and TreeConfig are re-evaluated on every
 * access, so each override and action reads the current request rather than cached state. Node ids
 * carry a configuration alias, optionally followed by "!" and an entity id. A "kvst" query value
 * switches item lookups from the current tree to a named virtual sub-tree. A "parentTreeId" value
 * is prefixed with "!" into the list and edit routes the nodes and menus produce.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talbezo.Configuration;
using Talbezo.Configuration.Actions;
using Talbezo.Configuration.Collections;
using Talbezo.Extensions;
using Talbezo.Services;
using Talbezo.Web.Models;
using Talbezo.Web.Models.Mappers;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Events;
using Umbraco.Cms.Core.Models.ContentEditing;
using Umbraco.Cms.Core.Models.Membership;
using Umbraco.Cms.Core.Models.Trees;
using Umbraco.Cms.Core.Security;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Trees;
using Umbraco.Cms.Web.BackOffice.Trees;
using Umbraco.Cms.Web.Common.Attributes;
using Umbraco.Cms.Web.Common.ModelBinders;
using Umbraco.Extensions;

namespace Talbezo.Web.Controllers.Trees
{
    /// <summary>
    /// The aliases in these attributes are fixed, but SectionAlias and TreeAlias below are
    /// overridden to come from the request's configuration, so the controller answers for whichever
    /// configured section and tree the query names.
    /// </summary>
    [PluginController("Talbezo")]
    [Tree("talbezo", "talbezo", TreeTitle = "Talbezo", SortOrder = 1, TreeUse = TreeUse.None)]
    public class TalbezoTreeController : TreeController
    {
        /// <summary>
        /// Looks for the "application" value in Request.Query first. If that is missing or blank,
        /// it re-parses the query string of the display URL. Sections are checked before
        /// WithSections, so an alias present in both resolves to the regular section. The result is
        /// null when no alias was given or nothing matches.
        /// </summary>
        protected ITalbezoSectionConfig SectionConfig
        {
            get
            {
                string sectionAlias = null;
                if (Request.Query.ContainsKey("application"))
                {
                    // StringValues converts implicitly to string, so repeated "application" values
                    // arrive joined with commas and will not match a single alias.
                    sectionAlias = Request.Query["application"];
                }

                if (string.IsNullOrWhiteSpace(sectionAlias))
                {
                    // GetDisplayUrl returns an absolute URL built from the request, which is what
                    // the Uri constructor needs before the query part can be parsed again.
                    Uri uri = new Uri(Request.GetDisplayUrl());
                    Dictionary<string, StringValues> queryItems = QueryHelpers.ParseQuery(uri.Query);
                    if (queryItems != null && queryItems.ContainsKey("application"))
                    {
                        sectionAlias = queryItems["application"];
                    }
                }

                if (sectionAlias != null)
                {
                    if (_config.Sections.ContainsKey(sectionAlias))
                    {
                        return _config.Sections[sectionAlias];
                    }

                    if (_config.WithSections.ContainsKey(sectionAlias))
                    {
                        return _config.WithSections[sectionAlias];
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Finds the tree inside the resolved section using the "tree" value, read in the same two
        /// ways as the section alias. A section's Trees are searched before the WithTrees of a
        /// TalbezoWithSectionConfig. The result is null only when no section resolved.
        /// </summary>
        protected ITalbezoTreeConfig TreeConfig
        {
            get
            {
                if (SectionConfig != null)
                {
                    string treeAlias = null;
                    if (Request.Query.ContainsKey("tree"))
                    {
                        treeAlias = Request.Query["tree"];
                    }

                    if (string.IsNullOrWhiteSpace(treeAlias))
                    {
                        Uri uri = new Uri(Request.GetDisplayUrl());
                        Dictionary<string, StringValues> queryItems = QueryHelpers.ParseQuery(uri.Query);
                        if (queryItems != null && queryItems.ContainsKey("tree"))
                        {
                            treeAlias = queryItems["tree"];
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(treeAlias))
                    {
                        if (SectionConfig.Trees.ContainsKey(treeAlias))
                        {
                            return SectionConfig.Trees[treeAlias];
                        }

                        if (SectionConfig is TalbezoWithSectionConfig talbezoWithSection && talbezoWithSection.WithTrees.ContainsKey(treeAlias))
                        {
                            return talbezoWithSection.WithTrees[treeAlias];
                        }
                    }

                    // When no tree alias was given or it matched nothing, the section's first tree
                    // is used, or else the first WithTrees entry. A request naming an unknown tree
                    // therefore still gets a tree rather than null.
                    TalbezoTreeConfig tree = SectionConfig.Trees.Values.FirstOrDefault();
                    ITalbezoTreeConfig treeConfig = tree ?? (ITalbezoTreeConfig)(SectionConfig as TalbezoWithSectionConfig)?.WithTrees.Values.FirstOrDefault();
                    return treeConfig;
                }

                return null;
            }
        }

        public override string SectionAlias => SectionConfig?.Alias;

        public override string TreeAlias => TreeConfig?.Alias;

        /// <summary>
        /// Only TalbezoTreeConfig carries a Name; other tree configs fall back to their alias as
        /// the display name.
        /// </summary>
        public override string RootNodeDisplayName => (TreeConfig as TalbezoTreeConfig)?.Name ?? TreeAlias;

        private readonly IMenuItemCollectionFactory _menuItemCollectionFactory;
        private readonly TalbezoConfig _config;
        private readonly TalbezoEntityService _entityService;
        private readonly IBackOfficeSecurityAccessor _backOfficeSecurityAccessor;

        public TalbezoTreeController(
            ILocalizedTextService localizedTextService,
            UmbracoApiControllerTypeCollection umbracoApiControllerTypeCollection,
            IEventAggregator eventAggregator,
            IMenuItemCollectionFactory menuItemCollectionFactory,
            TalbezoConfig config,
            TalbezoEntityService entityService,
            IBackOfficeSecurityAccessor backOfficeSecurityAccessor)
            : base(localizedTextService, umbracoApiControllerTypeCollection, eventAggregator)
        {
            _menuItemCollectionFactory = menuItemCollectionFactory;
            _config = config;
            _entityService = entityService;
            _backOfficeSecurityAccessor = backOfficeSecurityAccessor;
        }

        /// <summary>
        /// A base result that already holds an ActionResult, rather than a node, is returned
        /// untouched, so only a successfully created root is decorated.
        /// </summary>
        protected override ActionResult<TreeNode> CreateRootNode(FormCollection queryStrings)
        {
            ActionResult<TreeNode> result = base.CreateRootNode(queryStrings);
            if (result.Result != null)
            {
                return result;
            }

            TreeNode root = result.Value;
            bool virtualTree = queryStrings.TryGetValue("kvst", out var virtualTreeAlias);

            TalbezoTreeConfig tree = TreeConfig as TalbezoTreeConfig;
            // The colour is appended as an extra "color-" class on the icon string, for example an
            // icon "icon-box" with colour "red" becomes "icon-box color-red".
            root.Icon = tree?.Icon;

            if (tree != null && !tree.IconColor.IsNullOrWhiteSpace())
            {
                root.Icon += " color-" + tree.IconColor;
            }

            // With no resolved tree, tree?.Groups.Count is null and null == 0 is false, so a
            // non-virtual request without a tree still gets the group flags below.
            if (virtualTree || tree?.Groups.Count == 0)
            {
                // for virtual trees or trees without groups
                return root;
            }

            root.AdditionalData["talbezoTree"] = true;
            root.AdditionalData["hasTalbezoTreeGroups"] = true;
            return root;
        }

        /// <summary>
        /// Returns a single entity node for an id of the form "collectionAlias!entityId". The
        /// collection is looked up in the virtual sub-tree when "kvst" is present, otherwise in the
        /// current tree.
        /// </summary>
        [HttpGet]
        public ActionResult<TreeNode> GetTreeNode(
            [FromRoute] string id,
            [ModelBinder(typeof(HttpQueryStringModelBinder))] FormCollection queryStrings)
        {
            string collectionAlias = id;
            object entityId = null;
            bool virtualTree = queryStrings.TryGetValue("kvst", out var virtualTreeAlias);

            // Pass any parameters to the action using a !
            int parametersSeparator = collectionAlias.IndexOf("!", StringComparison.InvariantCulture);
            // Only the first "!" splits the id: "orders!42" gives alias "orders" and entity id
            // "42", and "a!b!c" gives alias "a" and entity id "b!c". Without "!", the entity id
            // stays null when passed to GetEntity.
            if (parametersSeparator >= 0)
            {
                entityId = collectionAlias.Substring(parametersSeparator + 1);
                collectionAlias = collectionAlias.Substring(0, parametersSeparator);
            }

            // In virtual mode the sub-tree config is cast to TalbezoParentItemConfig, so the named
            // sub-tree must be a parent item for the lookup to work.
            TalbezoCollectionConfig currentCollectionConfig = virtualTree
                ? ((TalbezoParentItemConfig)_config.VirtualSubTrees[virtualTreeAlias])
                .Items[collectionAlias] as TalbezoCollectionConfig
                : TreeConfig.Items[collectionAlias] as TalbezoCollectionConfig;

            // NotFound covers an item that is not a collection config. Together with the
            // null-entity check below, the caller gets 404 rather than a half-built node.
            if (currentCollectionConfig == null)
            {
                return NotFound();
            }

            object objEntity = _entityService.GetEntity(currentCollectionConfig, entityId);
            if (objEntity == null)
            {
                return NotFound();
            }

            TreeNode node = CreateEntityTreeNode(currentCollectionConfig, objEntity, queryStrings);
            node.AdditionalData["treeAlias"] = TreeAlias;
            return Ok(node);
        }

        /// <summary>
        /// Builds the child nodes for a node id. It first resolves the node's config, then walks
        /// its children in Ordinal order, turning groups, folders and visible collections into tree
        /// nodes. Configs that are not parent items produce an empty collection.
        /// </summary>
        protected override ActionResult<TreeNodeCollection> GetTreeNodes(
            string id,
            [ModelBinder(typeof(HttpQueryStringModelBinder))] FormCollection queryStrings)
        {
            var treeNodes = new TreeNodeCollection();               // root treeNodes
            var treeNodesGroup = new TreeNodeCollection();       // group treeNodes
            bool virtualTree = queryStrings.TryGetValue("kvst", out var virtualTreeAlias);
            bool parentNodeIdExists = queryStrings.TryGetValue("parentTreeId", out var parentNodeId);

            string currentTreeNodeAlias = id;
            // Constants.System.RootString is the back-office root id, so only the top-level
            // request counts as root.
            bool isRoot = currentTreeNodeAlias == Constants.System.RootString;
            // Grouping applies only at the root of a real, non-virtual tree whose
            // TalbezoTreeConfig has at least one group. Nested calls and virtual trees always
            // render flat.
            bool groupExists = isRoot && !virtualTree && (TreeConfig as TalbezoTreeConfig)?.Groups?.Count > 0;

            TalbezoChildItemConfig currentTreeNodeConfig = virtualTree
                ? isRoot
                    ? _config.VirtualSubTrees[virtualTreeAlias]
                    : ((TalbezoParentItemConfig)_config.VirtualSubTrees[virtualTreeAlias]).Items[currentTreeNodeAlias]
                : isRoot
                    ? TreeConfig as TalbezoChildItemConfig
                    : TreeConfig.Items[currentTreeNodeAlias];

            if (currentTreeNodeConfig is TalbezoParentItemConfig parentItemConfig)
            {
                TalbezoCollectionVisibilityContext visibilityContext = new TalbezoCollectionVisibilityContext
                {
                    UserGroups = HttpContext.RequestServices.GetCurrentUserGroups(),
                    ServiceProvider = HttpContext.RequestServices
                };

                // The three type checks below are separate ifs rather than else-ifs, so a child
                // matching more than one type would add a node for each.
                foreach (TalbezoChildItemConfig child in parentItemConfig.Children.Values.OrderBy(x => x.Ordinal))
                {
                    if (child is TalbezoTreeGroupConfig treeGroup)
                    {
                        // Recurses with the group's alias as the node id. The nested call is not
                        // root, so it returns its children flat. It also requires the group alias
                        // to be resolvable through Items, in the same tree or virtual sub-tree.
                        TreeNodeCollection group = GetTreeNodes(treeGroup.Alias, queryStrings).Value;
                        if (groupExists)
                        {
                            // At a grouped root, each configured group becomes a Umbraco group
                            // node wrapping the nodes the recursive call produced. Otherwise those
                            // nodes are spliced straight into this level.
                            TreeRootNode groupNode = TreeRootNode.CreateGroupNode(group, SectionAlias);
                            groupNode.Name = treeGroup.Name;
                            groupNode.Alias = treeGroup.Alias;
                            treeNodes.Add(groupNode);
                        }
                        else
                        {
                            treeNodes.AddRange(group);
                        }
                    }

                    if (child is TalbezoFolderConfig folder)
                    {
                        // The folder is created with children enabled so the client can expand it.
                        // Its route is just the section alias.
                        TreeNode folderNode = CreateTreeNode(
                            folder.Alias,
                            ((TalbezoItemConfig)folder.Parent).Alias,
                            queryStrings,
                            folder.Name,
                            folder.Icon,
                            true,
                            SectionAlias);

                        if (!folder.IconColor.IsNullOrWhiteSpace())
                        {
                            folderNode.Icon += " color-" + folder.IconColor;
                        }

                        folderNode.NodeType = "folder";
                        folderNode.Path = folder.Path;

                        // At a grouped root, folders and collections that sit outside any group
                        // are held back in treeNodesGroup and wrapped after the loop.
                        if (groupExists)
                        {
                            treeNodesGroup.Add(folderNode);
                        }
                        else
                        {
                            treeNodes.Add(folderNode);
                        }
                    }

                    // A collection whose VisibilityExpression returns false for the current
                    // request's user groups produces no node. Its route opens the list view, for
                    // example section "shop", parentTreeId "7" and alias "orders" give
                    // "shop/talbezo/list/7!orders".
                    if (child is TalbezoCollectionConfig collection && collection.VisibilityExpression.Invoke(visibilityContext))
                    {
                        TreeNode node = CreateTreeNode(
                            collection.Alias,
                            ((TalbezoItemConfig)collection.Parent).Alias,
                            queryStrings,
                            collection.NamePlural,
                            collection.IconPlural,
                            false,
                            $"{SectionAlias}/talbezo/list/{(parentNodeIdExists ? $"{parentNodeId}!" : "")}{collection.Alias}");

                        node.NodeType = "collection";
                        node.Path = collection.Path;

                        if (!collection.IconColor.IsNullOrWhiteSpace())
                        {
                            node.Icon += " color-" + collection.IconColor;
                        }

                        if (groupExists)
                        {
                            treeNodesGroup.Add(node);
                        }
                        else
                        {
                            treeNodes.Add(node);
                        }
                    }
                }

                // Add root group if needed
                if (groupExists && treeNodesGroup.Count > 0)
                {
                    // The ungrouped items become one group named after the tree. It is inserted at
                    // index 0 so it comes before the configured groups, even though it is only
                    // complete once the loop ends.
                    TreeRootNode groupNode = TreeRootNode.CreateGroupNode(treeNodesGroup, SectionAlias);
                    groupNode.Name = (TreeConfig as TalbezoTreeConfig)?.Name ?? TreeConfig.Alias;
                    groupNode.Alias = TreeConfig.Alias;
                    treeNodes.Insert(0, groupNode);
                }
            }

            return treeNodes;
        }

        /// <summary>
        /// Builds the context menu for a node id, using the same "alias!entityId" split and config
        /// lookup as the tree node methods. Folders get a refresh item. A collection node gets
        /// Create plus collection actions, and an entity node gets entity actions.
        /// </summary>
        protected override ActionResult<MenuItemCollection> GetMenuForNode(
            string id,
            [ModelBinder(typeof(HttpQueryStringModelBinder))] FormCollection queryStrings)
        {
            MenuItemCollection menu = _menuItemCollectionFactory.Create();
            string createLabel = LocalizedTextService.Localize("actions", "create");
            string deleteLabel = LocalizedTextService.Localize("actions", "delete");
            bool virtualTree = queryStrings.TryGetValue("kvst", out var virtualTreeAlias);
            bool parentNodeIdExists = queryStrings.TryGetValue("parentTreeId", out var parentNodeId);

            string currentTreeNodeAlias = id;
            object entityId = null;

            // ReSharper disable once InvertIf
            int parametersSeparator = currentTreeNodeAlias.IndexOf("!", StringComparison.InvariantCulture);
            // Same split as in GetTreeNode: any text after the first "!" becomes the entity id and
            // marks this as an entity menu.
            if (parametersSeparator >= 0)
            {
                entityId = currentTreeNodeAlias.Substring(parametersSeparator + 1);
                currentTreeNodeAlias = currentTreeNodeAlias.Substring(0, parametersSeparator);
            }

            TalbezoChildItemConfig currentTreeNodeConfig = virtualTree
                ? currentTreeNodeAlias == Constants.System.RootString
                    ? _config.VirtualSubTrees[virtualTreeAlias]
                    : ((TalbezoParentItemConfig)_config.VirtualSubTrees[virtualTreeAlias]).Items[currentTreeNodeAlias]
                : currentTreeNodeAlias == Constants.System.RootString
                    ? TreeConfig as TalbezoChildItemConfig
                    : TreeConfig.Items[currentTreeNodeAlias];

            // Create folder action
            if (currentTreeNodeConfig is TalbezoFolderConfig)
            {
                menu.Items.Add(new RefreshNode(LocalizedTextService) { SeparatorBefore = true });
            }

            if (currentTreeNodeConfig is TalbezoCollectionConfig currentCollectionConfig)
            {
                // The action type follows the id: an entity id present means entity actions, none
                // means collection actions. Visibility expressions see the back-office user's
                // groups, which are empty when no user is signed in.
                var actionContext = new TalbezoActionVisibilityContext(entityId != null
                    ? TalbezoActionType.Entity
                    : TalbezoActionType.Collection, GetCurrentUserGroups(), HttpContext.RequestServices);

                if (entityId != null)
                {
                    // Entity menu
                    if (currentCollectionConfig.Actions.Count > 0)
                    {
                        // Actions are ordered by Ordinal before filtering. Each mapped item is
                        // told whether the action has settings and receives the collection alias
                        // and entity id it acts on.
                        List<MenuItem> actionMenuItems = currentCollectionConfig.Actions.Values.OrderBy(x => x.Ordinal)
                            .Where(x => x.VisibilityExpression.Invoke(actionContext))
                            .Select(x => x.ToUmbracoMenuItem(
                                TalbezoActionType.Entity,
                                x.Settings != null,
                                currentCollectionConfig.Alias,
                                entityId)).ToList();

                        if (actionMenuItems.Count > 0)
                        {
                            menu.Items.AddRange(actionMenuItems);
                        }
                    }
                }
                else
                {
                    // Collection menu
                    bool separatorRequired = false;

                    // Create
                    var visibilityContext = new TalbezoCollectionPermissionContext
                    {
                        UserGroups = HttpContext.RequestServices.GetCurrentUserGroups(),
                        ServiceProvider = HttpContext.RequestServices
                    };

                    // Create appears only when the collection's CanCreateExpression allows it for
                    // the current user groups. The edit route ends in "!-1" in place of an entity
                    // id, for example "shop/talbezo/edit/orders!-1".
                    if (currentCollectionConfig.CanCreateExpression.Invoke(visibilityContext))
                    {
                        MenuItem createMenuItem = new MenuItem("create", createLabel)
                        {
                            Icon = "add"
                        };
                        createMenuItem.NavigateToRoute(
                            $"{SectionAlias}/talbezo/edit/{(parentNodeIdExists ? $"{parentNodeId}!" : "")}{currentCollectionConfig.Alias}!-1");

                        menu.Items.Add(createMenuItem);
                        // Marks that Create was added, so the first visible action below gets a
                        // separator line above it.
                        separatorRequired = true;
                    }

                    // Others
                    if (currentCollectionConfig.Actions.Count > 0)
                    {
                        List<MenuItem> actionMenuItems = currentCollectionConfig.Actions.Values.OrderBy(x => x.Ordinal)
                            .Where(x => x.VisibilityExpression.Invoke(actionContext))
                            .Select(x => x.ToUmbracoMenuItem(
                                TalbezoActionType.Collection,
                                x.Settings != null,
                                currentCollectionConfig.Alias,
                                null)).ToList();

                        // ReSharper disable once InvertIf
                        if (separatorRequired && actionMenuItems.Count > 0)
                        {
                            actionMenuItems[0].SeparatorBefore = true;
                        }

                        if (actionMenuItems.Count > 0)
                        {
                            menu.Items.AddRange(actionMenuItems);
                        }
                    }
                }
            }

            return menu;
        }

        /// <summary>
        /// Builds the tree node for one entity. The node id is "collectionAlias!idValue", for
        /// example "orders!42", and its parent is the collection alias. The node routes to the edit
        /// view and carries entity details in AdditionalData for the client.
        /// </summary>
        protected TreeNode CreateEntityTreeNode(
            TalbezoCollectionConfig collection,
            object entity,
            FormCollection queryStrings)
        {
            queryStrings.TryGetValue("kvst", out var virtualTreeAlias);
            bool parentKeyExists = queryStrings.TryGetValue("parentTreeId", out var parentKey);

            // The entity's name comes from NameProperty if set, else from NameFormat, else from
            // the entity's ToString.
            object entityIdValue = entity.GetPropertyValue(collection.IdProperty);
            string collectionChildId = $"{collection.Alias}!{entityIdValue}";
            string entityName = collection.NameProperty == null
                ? collection.NameFormat != null
                    ? collection.NameFormat.Invoke(entity)
                    : entity.ToString()
                : entity.GetPropertyValue(collection.NameProperty).ToString();
            TreeNode node = CreateTreeNode(
                collectionChildId,
                collection.Alias,
                queryStrings,
                entityName,
                collection.IconSingular,
                false,
                $"{SectionAlias}/talbezo/edit/{(parentKeyExists ? $"{parentKey}!" : "")}{collectionChildId}");

            // Unlike the other nodes, where the colour is appended to the icon string, here it is
            // added as a CSS class on the node.
            if (!collection.IconColor.IsNullOrWhiteSpace())
            {
                node.CssClasses.Add(collection.IconColor);
            }

            // The path extends the collection's path with this node's id, so the client can locate
            // the entity beneath its collection.
            node.Path = $"{collection.Path},{collectionChildId}";
            node.AdditionalData.Add("entityId", entityIdValue);
            node.AdditionalData.Add("entityType", collection.EntityType.Name);
            node.AdditionalData.Add("collectionAlias", collection.Alias);
            node.AdditionalData.Add("sectionAlias", SectionAlias);
            // The dashboard route points back to the collection's list view, with the same
            // optional parentTreeId prefix as the edit route.
            node.AdditionalData.Add("dashboardRoute", $"{SectionAlias}/talbezo/list/{(parentKeyExists ? $"{parentKey}!" : "")}{collection.Alias}");
            return node;
        }

        /// <summary>
        /// Returns an empty sequence when the accessor, its BackOfficeSecurity or the current user
        /// is missing, so action visibility checks never receive null groups.
        /// </summary>
        private IEnumerable<IReadOnlyUserGroup> GetCurrentUserGroups()
        {
            IUser currentUser = _backOfficeSecurityAccessor?.BackOfficeSecurity?.CurrentUser;
            return currentUser != null ? currentUser.Groups : Enumerable.Empty<IReadOnlyUserGroup>();
        }
    }
}
