// Stand-in for Umbraco.Cms.Web.BackOffice (Umbraco 13, not served here): published when a tree's nodes are rendered.
using Microsoft.AspNetCore.Http;
using Umbraco.Cms.Core.Trees;

namespace Umbraco.Cms.Core.Notifications;

public class TreeNodesRenderingNotification : INotification
{
    public TreeNodesRenderingNotification(TreeNodeCollection nodes, FormCollection queryString, string treeAlias, string id)
    {
        Nodes = nodes;
        QueryString = queryString;
        TreeAlias = treeAlias;
        Id = id;
    }

    public TreeNodeCollection Nodes { get; }

    public FormCollection QueryString { get; }

    public string TreeAlias { get; }

    public string Id { get; }
}
