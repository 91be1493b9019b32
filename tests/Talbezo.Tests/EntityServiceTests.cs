/*
 * Calls TalbezoEntityService directly, without HTTP, against the example site. Run opens a DI
 * scope on the shared fixture, or on a host passed in, resolves the service and TalbezoConfig from
 * that scope and passes both to the test's lambda. Each Run call is its own scope, so the insert,
 * update, read and delete of one test happen in separate scopes. RefuseSaves, which ApiTests also
 * uses, cancels every save with an error message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Talbezo.Configuration;
using Talbezo.Events;
using Talbezo.Example;
using Talbezo.Models;
using Talbezo.Services;
using Umbraco.Cms.Core.Events;

namespace Talbezo.Tests;

public class EntityServiceTests : IClassFixture<TalbezoFactory>
{
    /// <summary>
    /// The same UDI that UiTests gets from its "Home" content item's key. The notes collection
    /// keeps notes under this parent key.
    /// </summary>
    private const string HomeUdi = "umb://document/8f3a0c526a3b4a4e9d0b2f1c3e5a7b01";
    private readonly TalbezoFactory _factory;

    public EntityServiceTests(TalbezoFactory factory) => _factory = factory;

    /// <summary>
    /// A null site falls back to the shared fixture. The scope is disposed as soon as the lambda
    /// returns.
    /// </summary>
    private T Run<T>(Func<TalbezoEntityService, TalbezoConfig, T> action, Microsoft.AspNetCore.Mvc.Testing.WebApplicationFactory<Program> site = null)
    {
        using var scope = (site?.Services ?? _factory.Services).CreateScope();
        return action(scope.ServiceProvider.GetRequiredService<TalbezoEntityService>(), scope.ServiceProvider.GetRequiredService<TalbezoConfig>());
    }

    /// <summary>
    /// Casts each item to Person, so it throws if any item is another type.
    /// </summary>
    private static IEnumerable<string> Names(IEnumerable<object> people) => people.Cast<Person>().Select(x => x.Name);

    [Fact]
    public void Find_searches_the_searchable_properties_case_insensitively()
    {
        // The arguments after the collection are the parent key, page number, page size, query,
        // filters, data view, order by and direction. The upper-case query "GRACE@" can only match
        // an email, and only if case is ignored.
        var found = Run((s, c) => s.FindEntities(c.Collections["people"], null, 1, 10, "GRACE@", null, null, null, null));

        Assert.Equal(new[] { "Grace Hopper" }, Names(found.Items));
    }

    [Fact]
    public void Find_applies_filters_and_the_data_view()
    {
        // The Role filter and the "current" data view apply together, leaving the two developers.
        var admins = Run((s, c) => s.FindEntities(c.Collections["people"], null, 1, 10, null, new Dictionary<string, string> { ["Role"] = "Developer" }, "current", null, null));

        Assert.Equal(new[] { "Alan Turing", "Linus Torvalds" }, Names(admins.Items));
    }

    [Fact]
    public void Find_orders_and_pages_in_the_database()
    {
        // Page 2 with page size 2 holds the third and fourth names in descending order. TotalItems
        // still counts all five.
        var page = Run((s, c) => s.FindEntities(c.Collections["people"], null, 2, 2, null, null, null, "name", "desc"));

        Assert.Equal(5, page.TotalItems);
        Assert.Equal(new[] { "Grace Hopper", "Alan Turing" }, Names(page.Items));
    }

    [Fact]
    public void Find_and_new_entity_keep_to_the_parent_key()
    {
        // Three calls in one scope, returned as a tuple: one find under the home key, one find
        // under a key with no notes, and a new entity under the home key.
        var (found, other, created) = Run((s, c) => (
            s.FindEntities(c.Collections["notes"], HomeUdi, 1, 10, null, null, null, null, null),
            s.FindEntities(c.Collections["notes"], "umb://document/00000000000000000000000000000000", 1, 10, null, null, null, null, null),
            (Note)s.NewEntity(c.Collections["notes"], HomeUdi)));

        Assert.Equal(new[] { "Check the home page banner" }, found.Items.Cast<Note>().Select(x => x.Text));
        Assert.Empty(other.Items);
        // NewEntity copies the parent key into the new note's NodeUdi.
        Assert.Equal(HomeUdi, created.NodeUdi);
    }

    [Fact]
    public void Card_counts_what_its_where_clause_selects()
    {
        Assert.Equal(2, Run((s, c) => s.GetCardValue(c.Collections["people"], "admins", null)));
    }

    [Fact]
    public void Insert_update_get_and_delete_an_entity()
    {
        // InsertEntity returns a result whose Model is the saved Person, with the id the database
        // gave it.
        var id = Run((s, c) => ((Person)s.InsertEntity(c.Collections["people"], new Person { Name = "Katherine Johnson", Role = "Developer" }).Model).Id);
        Run((s, c) =>
        {
            var person = (Person)s.GetEntity(c.Collections["people"], id.ToString());
            person.Role = "Admin";
            return s.UpdateEntity(c.Collections["people"], person);
        });

        // The id can be given as a string or as an int; both find the same row.
        Assert.Equal("Admin", Run((s, c) => ((Person)Assert.Single(s.GetEntitiesByIds(c.Collections["people"], new object[] { id.ToString() }))).Role));
        Run((s, c) => { s.DeleteEntity(c.Collections["people"], id); return 0; });
        // After the delete, GetEntity returns null instead of throwing.
        Assert.Null(Run((s, c) => s.GetEntity(c.Collections["people"], id)));
    }

    [Fact]
    public void A_save_that_a_handler_cancels_is_unsuccessful_with_its_message()
    {
        using var site = _factory.WithWebHostBuilder(b => b.ConfigureTestServices(s =>
            s.AddSingleton<INotificationHandler<TalbezoEntitySavingNotification>, RefuseSaves>()));

        // Run is given the derived host, so RefuseSaves sees this insert.
        var result = Run((s, c) => s.InsertEntity(c.Collections["notes"], new Note { NodeUdi = HomeUdi, Text = "refused" }), site);

        Assert.False(result.Success);
        Assert.Equal("Saving is closed", result.EventMessages.GetAll().Single().Message);
        // The notes count stays at one, so the cancelled insert wrote nothing.
        Assert.Equal(1, Run((s, c) => s.GetEntityCount(c.Collections["notes"]), site));
    }

    [Fact]
    public void Perform_action_runs_the_site_action_with_its_settings()
    {
        // Ids are passed as strings. The settings object is built directly instead of being
        // posted.
        var result = Run((s, c) => s.PerformAction(c.Collections["people"], "export", new object[] { "1", "3" }, new ExportSettings { Separator = ";" }));

        var file = Assert.IsType<TalbezoFileActionResult>(result);
        // The two rows are joined by "\n", with each row's fields joined by the ";" separator.
        Assert.Equal("1;Ada Lovelace;ada@example.com;Admin\n3;Grace Hopper;grace@example.com;Admin", Encoding.UTF8.GetString(file.FileBytes));
    }

    internal sealed class RefuseSaves : INotificationHandler<TalbezoEntitySavingNotification>
    {
        /// <summary>
        /// The entity is not inspected, so every save is cancelled with the same error message.
        /// </summary>
        public void Handle(TalbezoEntitySavingNotification notification)
            => notification.CancelOperation(new EventMessage("Notes", "Saving is closed", EventMessageType.Error));
    }
}
