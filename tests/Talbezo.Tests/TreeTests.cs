/*
 * Tests the Talbezo tree controllers with HTTP GETs on the shared example site. GetJson, which
 * ApiTests also uses, fails on any non-success status and parses the body otherwise. Node ids are
 * -1 for the root, an alias for a group, collection or folder, and "collection!entityId" for an
 * entity.
 */
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Talbezo.Tests;

public class TreeTests : IClassFixture<TalbezoFactory>
{
    private const string Tree = "/umbraco/backoffice/Talbezo/TalbezoTree/";
    /// <summary>
    /// Tells the controller which section and tree a request is for; every teamTree request adds
    /// it.
    /// </summary>
    private const string Team = "application=team&tree=teamTree";
    private readonly HttpClient _client;

    public TreeTests(TalbezoFactory factory) => _client = factory.CreateClient();

    internal static async Task<JToken> GetJson(HttpClient client, string url)
    {
        var response = await client.GetAsync(url);
        response.EnsureSuccessStatusCode();
        return JToken.Parse(await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task GetNodes_gives_the_tree_group_with_its_collections_and_folders()
    {
        // The root has one child, the Staff group, which carries its children in the same
        // response.
        var group = Assert.Single(await GetJson(_client, $"{Tree}GetNodes?id=-1&{Team}"));

        Assert.True((bool)group["isGroup"]);
        Assert.Equal("Staff", (string)group["name"]);
        // Each child reads as "id:nodeType"; people is a collection and archive a folder.
        Assert.Equal(new[] { "people:collection", "archive:folder" }, group["children"].Select(x => $"{x["id"]}:{x["nodeType"]}"));
        Assert.Equal("team/talbezo/list/people", (string)group["children"][0]["routePath"]);
    }

    [Fact]
    public async Task GetNodes_leaves_out_a_collection_the_user_may_not_see()
    {
        // The shared site's user, in group "admin", sees nothing under archive.
        Assert.Empty(await GetJson(_client, $"{Tree}GetNodes?id=archive&{Team}"));

        // A factory of its own with the "hr" group sees alumni under archive, so visibility
        // follows the user's groups.
        using var hr = new TalbezoFactory { UserGroups = "hr" };
        Assert.Equal("alumni", (string)Assert.Single(await GetJson(hr.CreateClient(), $"{Tree}GetNodes?id=archive&{Team}"))["id"]);
    }

    [Fact]
    public async Task GetMenu_gives_create_and_the_actions_of_a_collection_and_an_entity()
    {
        var collectionMenu = await GetJson(_client, $"{Tree}GetMenu?id=people&{Team}");
        var entityMenu = await GetJson(_client, $"{Tree}GetMenu?id=people!1&{Team}");
        var folderMenu = await GetJson(_client, $"{Tree}GetMenu?id=archive&{Team}");

        // The collection's menu offers create first, then its export action.
        Assert.Equal(new[] { "create", "export" }, collectionMenu["menuItems"].Select(x => (string)x["alias"]));
        // The create route opens the editor with entity id -1, which marks a new entity.
        Assert.Equal("team/talbezo/edit/people!-1", (string)collectionMenu["menuItems"][0]["metaData"]["actionRoute"]);
        var export = Assert.Single(entityMenu["menuItems"]);
        // The entity menu holds only export, as an Entity action on entity 1 that has settings.
        Assert.Equal(("Entity", "1", true), ((string)export["metaData"]["actionType"], (string)export["metaData"]["entityId"], (bool)export["metaData"]["actionHasSettings"]));
        // A folder offers only a refresh.
        Assert.Equal("refreshNode", (string)Assert.Single(folderMenu["menuItems"])["alias"]);
    }

    [Fact]
    public async Task GetTreeNode_gives_an_entity_node()
    {
        // Unlike GetNodes, GetTreeNode takes the id in the path.
        var node = await GetJson(_client, $"{Tree}GetTreeNode/people!3?{Team}");

        Assert.Equal("Grace Hopper", (string)node["name"]);
        // The path runs from the root through the group and the collection to the entity node.
        Assert.Equal("-1,staff,people,people!3", (string)node["path"]);
        Assert.Equal(3, (int)node["metaData"]["entityId"]);
        // Called without GetJson, since GetJson would throw on the 404 this asserts.
        Assert.Equal(System.Net.HttpStatusCode.NotFound, (await _client.GetAsync($"{Tree}GetTreeNode/people!99?{Team}")).StatusCode);
    }

    [Fact]
    public async Task The_settings_tree_is_a_single_node()
    {
        // The settings tree has its own controller and lives in the settings section.
        var root = await GetJson(_client, "/umbraco/backoffice/Talbezo/TalbezoSettingsTree/GetRootNode?application=settings");

        Assert.Equal("settings/talbezo-settings/dashboard", (string)root["routePath"]);
        Assert.False((bool)root["hasChildren"]);
    }
}
