/*
 * Tests the virtual sub tree that adds Talbezo collections among the content tree's nodes.
 * RenderContentTree stands in for the content tree: it builds an HttpContext with id, application,
 * tree and use in the query and sets it on IHttpContextAccessor. It then publishes
 * TreeNodesRenderingNotification for the given children and returns the collection as the handlers
 * left it. The expected results put projectNotes under node 1051 and not under 1050, and only when
 * use is "main".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using Umbraco.Cms.Core.Events;
using Umbraco.Cms.Core.Notifications;
using Umbraco.Cms.Core.Trees;

namespace Talbezo.Tests;

public class VirtualSubTreeTests : IClassFixture<TalbezoFactory>
{
    /// <summary>
    /// The key that node 1051's route path carries and that GetEntityId turns into a document UDI.
    /// </summary>
    private const string ProjectsKey = "5b9e2d140c7f4b8aa1e36d2f4c8b9e02";
    private readonly TalbezoFactory _factory;

    public VirtualSubTreeTests(TalbezoFactory factory) => _factory = factory;

    /// <summary>A Razor page, listed before the controllers' actions.</summary>
    private class RazorPageFirst : IActionDescriptorProvider
    {
        /// <summary>
        /// An order of -2000 runs this provider before the others, so a Razor page descriptor comes
        /// first among the actions.
        /// </summary>
        public int Order => -2000;
        /// <summary>
        /// Adds only the page descriptor; it has no route or handler.
        /// </summary>
        public void OnProvidersExecuting(ActionDescriptorProviderContext context) => context.Results.Add(new PageActionDescriptor { RelativePath = "/Pages/Index.cshtml" });
        public void OnProvidersExecuted(ActionDescriptorProviderContext context) { }
    }

    /// <summary>Renders the children of a content node, as Umbraco's content tree does within its request.</summary>
    private static async Task<TreeNodeCollection> RenderContentTree(WebApplicationFactory<Program> site, string id, string use, params TreeNode[] children)
    {
        // The same values go into the request's query string and into the notification's
        // FormCollection.
        var query = new Dictionary<string, StringValues> { ["id"] = id, ["application"] = "content", ["tree"] = "content", ["use"] = use };
        using var scope = site.Services.CreateScope();
        var httpContext = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
        httpContext.Request.QueryString = QueryString.Create(query);
        // Code that reads the current request through IHttpContextAccessor sees these query
        // values.
        site.Services.GetRequiredService<IHttpContextAccessor>().HttpContext = httpContext;

        var nodes = new TreeNodeCollection();
        nodes.AddRange(children);
        // Handlers change the collection in place, so the nodes are returned after the publish.
        await site.Services.GetRequiredService<IEventAggregator>().PublishAsync(new TreeNodesRenderingNotification(nodes, new FormCollection(query), "content", id));
        return nodes;
    }

    /// <summary>
    /// Each node's parent is -1 and its name is its id; HasChildren keeps its default.
    /// </summary>
    private static TreeNode Node(string id) => new(id, "-1", null, null) { Name = id };

    [Fact]
    public async Task A_content_node_that_the_sub_tree_shows_under_gets_its_collections()
    {
        var nodes = await RenderContentTree(_factory, "1051", "main", Node("2001"));

        // The projectNotes node is inserted ahead of the content child 2001.
        Assert.Equal(new[] { "projectNotes", "2001" }, nodes.Select(x => x.Id.ToString()));
        // The route holds the section and tree aliases and the parent key joined by "__", then "!"
        // and the collection alias.
        Assert.Equal($"content/talbezo/list/content__content__{ProjectsKey}!projectNotes", nodes[0].RoutePath);
    }

    [Fact]
    public async Task The_sub_tree_is_shown_beside_razor_pages()
    {
        using var site = _factory.WithWebHostBuilder(b => b.ConfigureTestServices(s => s.AddSingleton<IActionDescriptorProvider, RazorPageFirst>()));

        // With a Razor page listed before the controllers, projectNotes still comes first under
        // 1051.
        Assert.Equal("projectNotes", (await RenderContentTree(site, "1051", "main", Node("2001")))[0].Id.ToString());
    }

    [Fact]
    public async Task The_sub_tree_is_left_out_of_dialogs_and_other_nodes_and_marks_the_leaves_it_shows_under()
    {
        // A dialog render of 1051, and a render of 1050, each leave the single given child alone.
        Assert.Single(await RenderContentTree(_factory, "1051", "dialog", Node("2001")));
        Assert.Single(await RenderContentTree(_factory, "1050", "main", Node("2001")));

        var home = await RenderContentTree(_factory, "-1", "main", Node("1050"), Node("1051"));
        // Rendering the root's children marks 1051 as having children, because the sub tree shows
        // under it, while 1050 keeps false.
        Assert.Equal(new[] { false, true }, home.Select(x => x.HasChildren));
    }

    [Fact]
    public async Task Node_path_and_entity_id_are_the_content_node_path_and_udi()
    {
        var client = _factory.CreateClient();
        const string api = "/umbraco/backoffice/Talbezo/TalbezoApi/";

        // GetNodePath returns the content node's path as plain text.
        Assert.Equal("-1,1050,1051", await client.GetStringAsync(api + "GetNodePath?treeAlias=content&id=1051"));
        // GetEntityId turns the key into a document UDI.
        Assert.Equal($"umb://document/{ProjectsKey}", await client.GetStringAsync(api + $"GetEntityId?treeAlias=content&id={ProjectsKey}"));
    }
}
