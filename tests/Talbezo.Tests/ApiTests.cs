/*
 * Runs the Talbezo backoffice API over HTTP against the example site from TalbezoFactory, one
 * fixture shared by every test in the class. Reads go through Get, which adds the action to the
 * API base path and parses the JSON via TreeTests.GetJson. Saves go through PostForm, which sends
 * the model as a JSON string in a multipart "contentItem" field. Tests that change permissions or
 * add a notification handler build their own host, either a new TalbezoFactory or a
 * WithWebHostBuilder one, and leave the shared site as it was. Several asserts expect the people
 * and alumni collections to hold five entities each.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Microsoft.AspNetCore.TestHost;
using Talbezo.Configuration;
using Talbezo.Events;
using Umbraco.Cms.Core.Events;
using Umbraco.Cms.Core.Notifications;

namespace Talbezo.Tests;

public class ApiTests : IClassFixture<TalbezoFactory>
{
    /// <summary>
    /// Base path for every API call here; Server_variables_carry_the_version_and_the_api_url checks
    /// that the site reports this same path.
    /// </summary>
    private const string Api = "/umbraco/backoffice/Talbezo/TalbezoApi/";
    private readonly TalbezoFactory _factory;
    private readonly HttpClient _client;

    public ApiTests(TalbezoFactory factory)
    {
        _factory = factory;
        _client = factory.CreateClient();
    }

    /// <summary>
    /// GetJson throws on a non-success status, so a failed read fails the test instead of parsing
    /// an error body.
    /// </summary>
    private Task<JToken> Get(string url) => TreeTests.GetJson(_client, Api + url);

    /// <summary>
    /// JObject.FromObject keeps the anonymous type's property names as written, so the camelCase
    /// keys here are the keys the server receives in the "contentItem" part.
    /// </summary>
    internal static Task<HttpResponseMessage> PostForm(HttpClient client, string action, object contentItem)
        => client.PostAsync(Api + action, new MultipartFormDataContent { { new StringContent(JObject.FromObject(contentItem).ToString()), "contentItem" } });

    /// <summary>
    /// create is true exactly when id is null, so Person(alias, null, name) asks for a new entity
    /// and a real id asks for an update. Email defaults to null, so the update in
    /// Save_creates_and_updates_and_delete_removes sends a null email.
    /// </summary>
    private static object Person(string collection, object id, string name, string email = null) => new
    {
        collectionAlias = collection,
        id,
        create = id == null,
        name,
        properties = new[] { new { id = 1, alias = "Name", value = name }, new { id = 2, alias = "Email", value = email } },
    };

    [Fact]
    public async Task Sections_dashboards_and_collections_are_described()
    {
        Assert.Equal("Team", (string)(await Get("GetSectionByAlias?sectionAlias=team"))["name"]);
        Assert.Equal(new[] { "starters" }, (await Get("GetDashboardByAlias?dashboardAlias=newStarters"))["collectionAliases"].Values<string>());
        Assert.Equal(new[] { "people" }, (await Get("GetSectionDashboardCollections?sectionAlias=team")).Select(x => (string)x["alias"]));
        Assert.Equal("notes", (string)(await Get("GetContextAppCollections?contextAppAlias=notes"))[0]["collectionSourceAlias"]);
        // The lookup holds one entry, and its first collection has the data views "current" and
        // "left", in that order.
        var lookup = Assert.Single(await Get("GetCollectionsLookup"));
        Assert.Equal(new[] { "current", "left" }, lookup["collections"][0]["dataViews"].Select(x => (string)x["alias"]));

        var people = await Get("GetCollectionByAlias?collectionAlias=people");
        // Name is not among the list view fields; it is shown as the item name.
        Assert.Equal(new[] { "Email", "Role" }, people["listViewFields"].Select(x => (string)x["alias"]));
        Assert.Equal("admins", (string)people["cards"][0]["alias"]);
    }

    [Fact]
    public async Task Entities_are_found_read_counted_and_carded()
    {
        // FindEntities takes a JSON body instead of a form or a query string. It searches for "a",
        // filters Role to Admin, uses the "current" data view and sorts by name, descending.
        var response = await _client.PostAsync(Api + "FindEntities", new StringContent(
            """{"collectionAlias":"people","pageNumber":1,"pageSize":10,"query":"a","filters":{"Role":"Admin"},"dataViewAlias":"current","orderBy":"name","orderDirection":"desc","parentTreeId":"team"}""",
            System.Text.Encoding.UTF8, "application/json"));
        var found = JToken.Parse(await response.Content.ReadAsStringAsync());

        // Both admins match. Descending by name puts Grace Hopper before Ada Lovelace.
        Assert.Equal(new[] { "Grace Hopper", "Ada Lovelace" }, found["items"].Select(x => (string)x["name"]));
        // The edit path is the section, "talbezo/edit", then the parent tree id, collection alias
        // and entity id joined by "!". Here that is team!people!3, so Grace Hopper has id 3.
        Assert.Equal("team/talbezo/edit/team!people!3", (string)found["items"][0]["editPath"]);
        Assert.Equal("Admin", (string)found["items"][0]["fields"]["Role"]);
        // Ids go in as a comma-separated list and come back in the order asked.
        Assert.Equal(new[] { 2, 4 }, (await Get("GetEntitiesByIds?collectionAlias=people&ids=2,4")).Select(x => (int)x["id"]));
        Assert.Equal(1, (int)await Get("GetEntityCount?collectionAlias=notes"));
        // The admins card counts the same two entities that the Role=Admin filter finds above.
        Assert.Equal(2, (int)await Get("GetCardValue?collectionAlias=people&cardAlias=admins"));
    }

    [Fact]
    public async Task The_editor_shows_the_fieldsets_over_their_data_types()
    {
        var scaffold = await Get("GetEntityScaffold?collectionAlias=people");
        var ada = await Get("GetEntityById?collectionAlias=people&id=1");

        // A scaffold is a new, unsaved entity, so its id is null.
        Assert.Null((string)scaffold["id"]);
        var fields = ada["fieldsets"][0]["properties"];
        // Each property reads as "alias:editor:value". The read-only Id comes last, as an
        // Umbraco.Label, after the fieldset's text boxes.
        Assert.Equal(new[] { "Name:Umbraco.TextBox:Ada Lovelace", "Email:Umbraco.TextBox:ada@example.com", "Role:Umbraco.TextBox:Admin", "Id:Umbraco.Label:1" },
            fields.Select(x => $"{x["alias"]}:{x["editor"]}:{x["value"]}"));
        Assert.True((bool)fields[0]["validation"]["mandatory"]);
    }

    [Fact]
    public async Task Save_creates_and_updates_and_delete_removes()
    {
        // The create carries no id; the response carries the id the database assigned, which the
        // rest of the test uses.
        var created = JToken.Parse(await (await PostForm(_client, "SaveEntity", Person("people", null, "Hedy Lamarr", "hedy@example.com"))).Content.ReadAsStringAsync());
        var id = (int)created["id"];
        Assert.Equal("Person saved", (string)created["notifications"][0]["header"]);

        var updated = await PostForm(_client, "SaveEntity", Person("people", id, "Hedy L."));
        Assert.Equal(HttpStatusCode.OK, updated.StatusCode);
        Assert.Equal("Hedy L.", (string)(await Get($"GetEntitiesByIds?collectionAlias=people&ids={id}"))[0]["name"]);

        // The delete response is not checked; the empty lookup that follows shows that the entity
        // is gone.
        await _client.DeleteAsync($"{Api}DeleteEntity?collectionAlias=people&id={id}");
        // An id that no longer exists gives an empty array, not an error status.
        Assert.Empty(await Get($"GetEntitiesByIds?collectionAlias=people&ids={id}"));
    }

    [Fact]
    public async Task Save_gives_the_validation_errors_of_the_required_and_regex_rules()
    {
        // The empty name fails the required rule and "not an email" fails the Email regex.
        var response = await PostForm(_client, "SaveEntity", Person("people", null, "", "not an email"));
        var errors = JToken.Parse(await response.Content.ReadAsStringAsync())["errors"];

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        // Errors are keyed by property alias, one key per failing property, Name before Email.
        Assert.Equal(new[] { "Name", "Email" }, errors.Children<JProperty>().Select(x => x.Name));
        // The count stays at five, so a save that fails validation writes nothing.
        Assert.Equal(5, (int)await Get("GetEntityCount?collectionAlias=people"));
    }

    [Fact]
    public async Task A_save_that_a_handler_refuses_gives_400_with_its_message()
    {
        // The derived host registers RefuseSaves, which cancels every save. The using disposes
        // that host at the end of the test.
        using var site = _factory.WithWebHostBuilder(b => b.ConfigureTestServices(s =>
            s.AddSingleton<INotificationHandler<TalbezoEntitySavingNotification>, EntityServiceTests.RefuseSaves>()));

        var response = await PostForm(site.CreateClient(), "SaveEntity", Person("people", null, "Refused"));

        // A cancelled save gives 400 with the handler's message. The permission failures below
        // give 500 instead.
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal("Saving is closed", (string)JToken.Parse(await response.Content.ReadAsStringAsync())["notifications"][0]["message"]);
    }

    [Fact]
    public async Task Unlicensed_saves_go_only_to_the_first_writable_collection()
    {
        var licensing = await Get("GetLicensingInfo");
        Assert.False((bool)licensing["isLicensed"]);

        // Without a licence only the first writable collection can be saved to. That is people, so
        // the alumni save fails with 500 and the alumni count stays at five.
        Assert.Equal(HttpStatusCode.InternalServerError, (await PostForm(_client, "SaveEntity", Person("alumni", null, "Alan Kay"))).StatusCode);
        Assert.Equal(5, (int)await Get("GetEntityCount?collectionAlias=alumni"));

        // Once people may not be written to, the alumni are the first writable collection
        using var site = new TalbezoFactory();
        // The new factory has its own database file and its own TalbezoConfig, so changing
        // people's permissions here does not reach the shared fixture.
        var people = site.Services.GetRequiredService<TalbezoConfig>().Collections["people"];
        // Each expression ignores its argument and returns false, so people becomes read-only.
        people.CanCreateExpression = people.CanUpdateExpression = people.CanDeleteExpression = _ => false;
        var client = site.CreateClient();
        Assert.Equal(HttpStatusCode.OK, (await PostForm(client, "SaveEntity", Person("alumni", null, "Alan Kay"))).StatusCode);
        // People now refuses the create for lack of permission, which also gives 500.
        Assert.Equal(HttpStatusCode.InternalServerError, (await PostForm(client, "SaveEntity", Person("people", null, "Not Saved"))).StatusCode);
    }

    [Fact]
    public async Task Save_and_delete_without_the_permission_are_not_made()
    {
        // Its own factory, so denying permissions to every collection leaves the shared site
        // unchanged.
        using var site = new TalbezoFactory();
        foreach (var collection in site.Services.GetRequiredService<TalbezoConfig>().Collections.Values)
        {
            // Only create and delete are denied; update is left as the configuration had it.
            collection.CanCreateExpression = collection.CanDeleteExpression = _ => false;
        }

        var client = site.CreateClient();
        Assert.Equal(HttpStatusCode.InternalServerError, (await PostForm(client, "SaveEntity", Person("people", null, "Not Saved"))).StatusCode);
        Assert.Equal(HttpStatusCode.InternalServerError, (await client.DeleteAsync($"{Api}DeleteEntity?collectionAlias=people&id=1")).StatusCode);
        // Get is bound to the shared client, so the count is read through this host's client. Five
        // means neither the save nor the delete happened.
        Assert.Equal(5, (int)await TreeTests.GetJson(client, Api + "GetEntityCount?collectionAlias=people"));
    }

    [Fact]
    public async Task Actions_give_their_settings_and_return_a_file()
    {
        // Settings belong to the Entity-level action "export"; its first property is the
        // Separator.
        var settings = await Get("GetSettingsScaffold?collectionAlias=people&settingsSourceType=Entity&settingsSourceAlias=export");
        Assert.Equal("Separator", (string)settings["fieldsets"][0]["properties"][0]["alias"]);

        // An action is posted as multipart, like a save. It exports entity 2 with "|" as the
        // separator.
        var response = await PostForm(_client, "PerformAction", new
        {
            collectionAlias = "people",
            actionAlias = "export",
            actionType = "Entity",
            ids = new[] { 2 },
            properties = new[] { new { id = 1, alias = "Separator", value = "|" } },
        });

        Assert.Equal("text/csv", response.Content.Headers.ContentType.MediaType);
        Assert.Equal("people.csv", response.Content.Headers.ContentDisposition.FileName);
        // The notification travels in a response header because the body is the file. With one id
        // it reads "1 people".
        Assert.Equal("1 people", response.Headers.GetValues("x-talbezo-notification-description").Single());
        // One row per id, with id, name, email and role joined by the separator.
        Assert.Equal("2|Alan Turing|alan@example.com|Developer", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public void Server_variables_carry_the_version_and_the_api_url()
    {
        // Publishing the notification through IEventAggregator with an empty dictionary lets the
        // site's handler add its "talbezo" entry without a page request.
        var variables = new Dictionary<string, object>();
        _factory.Services.GetRequiredService<IEventAggregator>().Publish(new ServerVariablesParsingNotification(variables));

        // JObject.FromObject turns the entry into JSON so its nested values can be read by key.
        var talbezo = JObject.FromObject(variables["talbezo"]);
        Assert.Equal("1.0.0", (string)talbezo["talbezoInfo"]["talbezoVersion"]);
        // Only the presence of lfp is checked, not its value.
        Assert.False(string.IsNullOrEmpty((string)talbezo["talbezoInfo"]["lfp"]));
        Assert.Equal("/umbraco/backoffice/Talbezo/TalbezoApi/", (string)talbezo["talbezoUrls"]["talbezoApiBaseUrl"]);
    }
}
