// Stand-in for Umbraco.Cms.Web.BackOffice (Umbraco 13, not served here): the tree attribute and the tree controllers' base.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Events;
using Umbraco.Cms.Core.Notifications;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Trees;
using Umbraco.Cms.Web.BackOffice.Controllers;
using Umbraco.Cms.Web.Common.ModelBinders;
using Umbraco.Extensions;

namespace Umbraco.Cms.Web.BackOffice.Trees;

[AttributeUsage(AttributeTargets.Class)]
public sealed class TreeAttribute : Attribute
{
    public TreeAttribute(string sectionAlias, string treeAlias)
    {
        SectionAlias = sectionAlias;
        TreeAlias = treeAlias;
    }

    public string SectionAlias { get; }

    public string TreeAlias { get; }

    public string TreeTitle { get; set; }

    public string TreeGroup { get; set; }

    public TreeUse TreeUse { get; set; } = TreeUse.Main;

    public int SortOrder { get; set; }

    public bool IsSingleNodeTree { get; set; }
}

[DataContract(Name = "node", Namespace = "")]
public class TreeRootNode : TreeNode
{
    private TreeRootNode(string section)
        : base(Constants.System.RootString, null, null, null) => AdditionalData["section"] = section;

    [DataMember(Name = "children")]
    public IEnumerable<TreeNode> Children { get; private set; }

    [DataMember(Name = "isGroup")]
    public bool IsGroup { get; private set; }

    public static TreeRootNode CreateGroupNode(IEnumerable<TreeNode> children, string section)
        => new(section) { Children = children, IsGroup = true };
}

public abstract class TreeControllerBase : UmbracoAuthorizedJsonController
{
    private readonly IEventAggregator _eventAggregator;

    /// <summary>
    /// The controller type collection is ignored in this stub, whereas Umbraco's tree controller
    /// base keeps it to build the nodes' child and menu URLs.
    /// </summary>
    protected TreeControllerBase(UmbracoApiControllerTypeCollection apiControllers, IEventAggregator eventAggregator)
        => _eventAggregator = eventAggregator;

    private TreeAttribute Tree => GetType().GetCustomAttribute<TreeAttribute>();

    public virtual string SectionAlias => Tree?.SectionAlias;

    public virtual string TreeAlias => Tree?.TreeAlias;

    public virtual string RootNodeDisplayName => Tree?.TreeTitle;

    protected abstract ActionResult<TreeNodeCollection> GetTreeNodes(string id, FormCollection queryStrings);

    protected abstract ActionResult<MenuItemCollection> GetMenuForNode(string id, FormCollection queryStrings);

    protected virtual ActionResult<TreeNode> CreateRootNode(FormCollection queryStrings)
        => CreateTreeNode(Constants.System.RootString, null, queryStrings, RootNodeDisplayName, Constants.Icons.Folder, true, $"{SectionAlias}/{TreeAlias}/dashboard");

    [HttpGet]
    public ActionResult<TreeNode> GetRootNode([ModelBinder(typeof(HttpQueryStringModelBinder))] FormCollection queryStrings)
        => CreateRootNode(queryStrings);

    [HttpGet]
    public async Task<ActionResult<TreeNodeCollection>> GetNodes(string id, [ModelBinder(typeof(HttpQueryStringModelBinder))] FormCollection queryStrings)
    {
        var result = GetTreeNodes(id, queryStrings);
        if (result.Value is null)
        {
            return result;
        }

        await _eventAggregator.PublishAsync(new TreeNodesRenderingNotification(result.Value, queryStrings, TreeAlias, id));
        return result.Value;
    }

    /// <summary>
    /// No menu rendering notification is published here, unlike Umbraco, whose GetMenu publishes
    /// MenuRenderingNotification before returning the menu.
    /// </summary>
    [HttpGet]
    public ActionResult<MenuItemCollection> GetMenu(string id, [ModelBinder(typeof(HttpQueryStringModelBinder))] FormCollection queryStrings)
        => GetMenuForNode(id, queryStrings);

    protected TreeNode CreateTreeNode(string id, string parentId, FormCollection queryStrings, string title, string icon, bool hasChildren, string routePath)
        => new(id, parentId, GetUrl(nameof(GetNodes), id, queryStrings), GetUrl(nameof(GetMenu), id, queryStrings))
        {
            Name = title,
            Icon = icon,
            HasChildren = hasChildren,
            RoutePath = routePath,
            NodeType = TreeAlias,
        };

    private string GetUrl(string action, string id, FormCollection queryStrings)
    {
        var area = GetType().GetCustomAttribute<AreaAttribute>()?.RouteValue;
        var query = string.Join("&", (queryStrings ?? FormCollection.Empty).Where(x => x.Key != "id").Select(x => $"{x.Key}={Uri.EscapeDataString(x.Value.ToString())}"));
        return $"/umbraco/backoffice/{area}/{GetType().GetControllerName()}/{action}?id={Uri.EscapeDataString(id)}&{query}";
    }
}

public abstract class TreeController : TreeControllerBase
{
    protected TreeController(ILocalizedTextService localizedTextService, UmbracoApiControllerTypeCollection umbracoApiControllerTypeCollection, IEventAggregator eventAggregator)
        : base(umbracoApiControllerTypeCollection, eventAggregator)
        => LocalizedTextService = localizedTextService;

    protected ILocalizedTextService LocalizedTextService { get; }
}
