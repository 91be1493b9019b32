/*
 * Checks startup and the configuration model. The first test registers a Recorder on a derived
 * host and starts it by creating a client. It expects exactly one starting notification, carrying
 * the same TalbezoConfig instance that the container serves. The second test builds a
 * TalbezoConfig directly with SampleConfig.Configure, with no host, and checks the lookups derived
 * from items and their parents.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Talbezo.Configuration;
using Talbezo.Events;
using Talbezo.Example;
using Umbraco.Cms.Core.Events;

namespace Talbezo.Tests;

public class StartTests
{
    [Fact]
    public void Host_start_publishes_TalbezoStartingNotification_with_the_configuration()
    {
        var published = new List<TalbezoStartingNotification>();
        using var factory = new TalbezoFactory();
        using var site = factory.WithWebHostBuilder(b => b.ConfigureTestServices(s =>
            s.AddSingleton<INotificationHandler<TalbezoStartingNotification>>(new Recorder(published))));

        // Creating the client starts the host, which publishes the notification; the client itself
        // is not used.
        site.CreateClient();

        var notification = Assert.Single(published);
        Assert.Same(site.Services.GetRequiredService<TalbezoConfig>(), notification.Config);
        Assert.NotNull(notification.Config.Sections["team"]);
    }

    [Fact]
    public void Configuration_lookups_derive_from_the_items_and_their_parents()
    {
        var config = new TalbezoConfig();
        SampleConfig.Configure(config);

        Assert.Equal(new[] { "people", "alumni", "projectNotes", "starters", "notes" }, config.Collections.Keys);
        // CollectionSourceMap maps each collection alias to the item it sits under: a section, a
        // dashboard, a context app or a WithSection entry.
        Assert.Same(config.Sections["team"], config.CollectionSourceMap["alumni"]);
        Assert.Same(config.Dashboards["newStarters"], config.CollectionSourceMap["starters"]);
        Assert.Same(config.ContextApps["notes"], config.CollectionSourceMap["notes"]);
        Assert.Same(config.WithSections["content"], config.CollectionSourceMap["projectNotes"]);
        // An unknown alias gives null from the indexer instead of throwing.
        Assert.Null(config.Collections["nobody"]);

        var tree = config.Trees["teamTree"];
        Assert.Equal("team", tree.SectionAlias);
        Assert.Equal(new[] { "staff" }, tree.Groups.Keys);
        // Items holds groups, collections and folders together, keyed by alias.
        Assert.Equal(new[] { "staff", "people", "archive", "alumni" }, tree.Items.Keys);
        // A path starts at -1 and lists each ancestor before the item: staff, then archive, then
        // alumni.
        Assert.Equal("-1,staff,archive,alumni", tree.Items["alumni"].Path);

        var subTree = config.VirtualSubTrees["projectNotes"];
        // The virtual sub tree for projectNotes goes into the content section's content tree.
        Assert.Equal(("content", "content"), (subTree.SectionAlias, subTree.TreeAlias));
        Assert.Same(config.Collections["projectNotes"], subTree.Items["projectNotes"]);
    }

    private sealed class Recorder : INotificationHandler<TalbezoStartingNotification>
    {
        private readonly List<TalbezoStartingNotification> _published;

        public Recorder(List<TalbezoStartingNotification> published) => _published = published;

        /// <summary>
        /// Appends each notification to the list the test owns, so the test can count them.
        /// </summary>
        public void Handle(TalbezoStartingNotification notification) => _published.Add(notification);
    }
}
