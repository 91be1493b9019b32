/*
 * Checks what startup adds to Umbraco's section, tree and dashboard collections and to the lang
 * file, and how the notes context app is attached and placed. The constructor creates a client
 * first so the host has started before its Services are read.
 */
using System;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Talbezo.Web.Controllers.Trees;
using Talbezo.Web.Models;
using Umbraco.Cms.Core.ContentApps;
using Umbraco.Cms.Core.Dashboards;
using Umbraco.Cms.Core.Events;
using Umbraco.Cms.Core.Hosting;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Models.ContentEditing;
using Umbraco.Cms.Core.Notifications;
using Umbraco.Cms.Core.Sections;
using Umbraco.Cms.Core.Strings;
using Umbraco.Cms.Core.Trees;

namespace Talbezo.Tests;

public class UiTests : IClassFixture<TalbezoFactory>
{
    private readonly IServiceProvider _services;

    public UiTests(TalbezoFactory factory)
    {
        factory.CreateClient();
        _services = factory.Services;
    }

    [Fact]
    public void Start_adds_the_sections_trees_dashboards_and_their_names()
    {
        Assert.Contains("team", _services.GetRequiredService<SectionCollection>().Select(x => x.Alias));
        var tree = _services.GetRequiredService<TreeCollection>().Single(x => x.TreeAlias == "teamTree");
        // The tree is in the team section and is served by TalbezoTreeController.
        Assert.Equal(("team", typeof(TalbezoTreeController)), (tree.SectionAlias, tree.TreeControllerType));
        var dashboards = _services.GetRequiredService<DashboardCollection>().ToList();
        // newStarters appears in the content section only, while summary appears in the team
        // section.
        Assert.Equal(new[] { "content" }, dashboards.Single(x => x.Alias == "newStarters").Sections);
        Assert.Contains(dashboards, x => x.Alias == "summary" && x.Sections.SequenceEqual(new[] { "team" }));

        // The lang file is written under the content root at start, so it is read from disk here.
        var lang = System.IO.File.ReadAllText(_services.GetRequiredService<IHostingEnvironment>().MapPathContentRoot("App_Plugins/Talbezo/lang/en-US.xml"));
        Assert.Contains("<key alias=\"team\" autogen=\"true\">Team</key>", lang);
        // Names are XML-escaped, so "&" is stored as "&amp;".
        Assert.Contains("<key alias=\"save-and-export\" autogen=\"true\">Save &amp; Export</key>", lang);
    }

    [Fact]
    public void A_content_item_gets_the_context_app_in_its_place()
    {
        var contentType = new ContentType(_services.GetRequiredService<IShortStringHelper>(), -1) { Alias = "home" };
        // Home has id 1050, and its key gives the same UDI that the notes tests use.
        var home = new Content("Home", -1, contentType) { Id = 1050, Key = Guid.Parse("8f3a0c52-6a3b-4a4e-9d0b-2f1c3e5a7b01") };

        var apps = _services.GetRequiredService<ContentAppFactoryCollection>().GetContentAppsFor(home).ToList();
        var notes = apps.Single(x => x.Alias == "notes");
        // The app's view model carries the UDI built from the content item's key.
        Assert.Equal("umb://document/8f3a0c526a3b4a4e9d0b2f1c3e5a7b01", ((TalbezoContextAppViewModel)notes.ViewModel).NodeUdi);
        // A content item built without the id and key that home was given gets no notes app.
        Assert.Empty(_services.GetRequiredService<ContentAppFactoryCollection>().GetContentAppsFor(new Content("New", -1, contentType)).Where(x => x.Alias == "notes"));

        // Notes is listed first on purpose, so the reordering below can be seen.
        var display = new ContentItemDisplay { ContentApps = new[] { notes, new ContentApp { Alias = "umbContent" }, new ContentApp { Alias = "umbInfo" } } };
        _services.GetRequiredService<IEventAggregator>().Publish(new SendingContentNotification(display, null));

        // Handling the notification moves notes to just after umbContent and before umbInfo.
        Assert.Equal(new[] { "umbContent", "notes", "umbInfo" }, display.ContentApps.Select(x => x.Alias));
    }
}
