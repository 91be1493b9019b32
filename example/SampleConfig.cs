/*
 * Builds the Talbezo item tree in one pass. Each Add call sets the new item's parent and returns
 * that item, so the lines after it go on to set up that same item. Two helpers give the shared
 * collection shapes, People over Person and Notes over Note, and these are reused under different
 * aliases. PeopleDataViewsBuilder and ExportPeopleAction are named here only by type and are
 * created later from the service provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using Talbezo.Configuration;
using Talbezo.Configuration.Actions;
using Talbezo.Configuration.Collections;
using Talbezo.Configuration.Editors;
using Talbezo.Models;
using Talbezo.Services;
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Models.Entities;
using Umbraco.Cms.Core.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Talbezo.Example;

/// <summary>The example site's Talbezo configuration: a "team" section with the people, a dashboard, a context app and a virtual sub tree.</summary>
public static class SampleConfig
{
    /// <summary>
    /// Every collection alias must differ, because TalbezoConfig.Collections and
    /// CollectionSourceMap key by alias and a later collection with the same alias replaces an
    /// earlier one. Here the aliases are people, alumni, starters, notes and projectNotes.
    /// </summary>
    public static void Configure(TalbezoConfig config)
    {
        var section = config.AddSection(new TalbezoSectionConfig { Alias = "team", Name = "Team" });
        var tree = section.AddTree(new TalbezoTreeConfig { Alias = "teamTree", Name = "Team", Icon = "icon-users" });
        // Paths come from the parents. The tree's parent is a section, so the tree's Path is the
        // root string, and people below this group gets the root string followed by
        // ",staff,people".
        var staff = tree.AddChild(new TalbezoTreeGroupConfig { Alias = "staff", Name = "Staff" });

        var people = staff.AddChild(People("people", "Person", "People"));
        people.Ordinal = 0;
        people.IsVisibleOnSummaryDashboard = true;
        people.SearchableProperties.Add(Property<Person>(nameof(Person.Name)));
        people.SearchableProperties.Add(Property<Person>(nameof(Person.Email)));
        people.FilterableProperties.Add(new TalbezoFilterablePropertyConfig { Property = Property<Person>(nameof(Person.Role)), Label = "Role" });
        // This is an expression tree over Person rather than a delegate, because the card's
        // WhereClause is a LambdaExpression. It matches two of the seeded rows.
        Expression<Func<Person, bool>> admins = x => x.Role == "Admin";
        people.Cards.Add(new TalbezoCardConfig { Alias = "admins", Name = "Admins", Icon = "icon-crown", WhereClause = admins });
        // Only the type is held here. TalbezoTypeReference.Resolve later takes it from the service
        // provider or builds it with ActivatorUtilities.
        people.DataViewsBuilder = new(typeof(PeopleDataViewsBuilder));
        // The export's settings form has one Export fieldset with a required Separator field on
        // ExportSettings, whose default is a comma.
        var exportSettings = new TalbezoSettingsConfig { SettingsType = typeof(ExportSettings) };
        var export = new TalbezoEditorFieldsetConfig { Name = "Export" };
        export.Fields.Add(new TalbezoEditorFieldConfig { Property = Property<ExportSettings>(nameof(ExportSettings.Separator)), Label = "Separator", IsRequired = true });
        exportSettings.Fieldsets.Add(export);
        // Kept under the alias export in this collection's Actions. ResultType states that Execute
        // returns a TalbezoFileActionResult instead of the default TalbezoActionResult.
        people.AddAction(new TalbezoActionConfig
        {
            Alias = "export",
            Name = "Export",
            Icon = "icon-download",
            ActionType = typeof(ExportPeopleAction),
            ResultType = typeof(TalbezoFileActionResult),
            Settings = exportSettings,
        });

        // The folder sits beside people in the staff group, so alumni below it gets the path root
        // string followed by ",staff,archive,alumni".
        var archive = staff.AddChild(new TalbezoFolderConfig { Alias = "archive", Name = "Archive", Icon = "icon-folder", Ordinal = 1 });
        var alumni = archive.AddChild(People("alumni", "Former colleague", "Alumni"));
        alumni.Ordinal = 1;
        alumni.VisibilityExpression = ctx => ctx.UserGroups.Any(x => x.Alias == "hr");

        var dashboard = config.AddDashboard(new TalbezoDashboardConfig { Alias = "newStarters", Name = "New starters" });
        dashboard.Visibility.Sections.Add(Constants.Applications.Content);
        // AddCollection returns the collection it was given, so the Ordinal is set on the starters
        // collection, not on the dashboard.
        dashboard.AddCollection(People("starters", "New starter", "New starters")).Ordinal = 2;

        var contextApp = config.AddContextApp(new TalbezoContextAppConfig
        {
            Alias = "notes",
            Name = "Notes",
            Icon = "icon-notepad",
            RelativePosition = new() { Type = TalbezoRelativePositionType.Before, TargetAlias = "umbInfo" },
        });
        contextApp.AddCollection(Notes("notes")).Ordinal = 3;

        // Because this is a TalbezoWithSectionConfig, AddSection files it under WithSections, so
        // it extends Umbraco's existing content section instead of adding a new one.
        var content = config.AddSection(new TalbezoWithSectionConfig { Alias = Constants.Applications.Content });
        var contentTree = content.AddWithTree(new TalbezoWithTreeConfig { Alias = Constants.Trees.Content });
        // TalbezoConfig.VirtualSubTrees finds this sub tree as a direct child of a with-tree. Its
        // TreeAlias and SectionAlias come from those two parents.
        var subTree = contentTree.AddChild(new TalbezoVirtualSubTreeConfig
        {
            Alias = "projectNotes",
            // Only under the content nodes of type "projectList"
            VisibilityExpression = ctx => int.TryParse(ctx.Source.Id, out var id)
                && (ctx.ServiceProvider.GetRequiredService<IEntityService>().Get(id) as IContentEntitySlim)?.ContentTypeAlias == "projectList",
        });
        subTree.AddChild(Notes("projectNotes")).Ordinal = 4;
    }

    /// <summary>
    /// Throws ArgumentException if the name is not a public property of TEntity, so a misspelt name
    /// fails while Configure runs.
    /// </summary>
    private static TalbezoPropertyConfig Property<TEntity>(string name) => new(typeof(TEntity), name);

    /// <summary>
    /// Builds a new collection on each call, so the three people collections share no lists. Each
    /// one sorts by Name.
    /// </summary>
    private static TalbezoCollectionConfig People(string alias, string nameSingular, string namePlural)
    {
        var collection = new TalbezoCollectionConfig
        {
            Alias = alias,
            NameSingular = nameSingular,
            NamePlural = namePlural,
            IconSingular = "icon-user",
            IconPlural = "icon-users",
            EntityType = typeof(Person),
            IdProperty = Property<Person>(nameof(Person.Id)),
            NameProperty = Property<Person>(nameof(Person.Name)),
            SortProperty = Property<Person>(nameof(Person.Name)),
        };
        collection.ListViewFields.Add(new TalbezoListViewFieldConfig { Property = Property<Person>(nameof(Person.Email)), Heading = "Email" });
        collection.ListViewFields.Add(new TalbezoListViewFieldConfig { Property = Property<Person>(nameof(Person.Role)), Heading = "Role" });
        var details = new TalbezoEditorFieldsetConfig { Name = "Details" };
        details.Fields.Add(new TalbezoEditorFieldConfig { Property = Property<Person>(nameof(Person.Name)), Label = "Name", IsRequired = true });
        details.Fields.Add(new TalbezoEditorFieldConfig { Property = Property<Person>(nameof(Person.Email)), Label = "Email", ValidationRegex = @"^[^@\s]+@[^@\s]+$" });
        details.Fields.Add(new TalbezoEditorFieldConfig { Property = Property<Person>(nameof(Person.Role)), Label = "Role" });
        details.Fields.Add(new TalbezoEditorFieldConfig { Property = Property<Person>(nameof(Person.Id)), Label = "Id", DataType = new(Constants.DataTypes.LabelString), IsReadOnly = true });
        collection.Fieldsets.Add(details);
        return collection;
    }

    /// <summary>
    /// Notes have no NameProperty. NameFormat casts the entity to Note and uses its Text as the
    /// name, and NodeUdi holds the id of the parent the note belongs to.
    /// </summary>
    private static TalbezoCollectionConfig Notes(string alias)
    {
        var collection = new TalbezoCollectionConfig
        {
            Alias = alias,
            NameSingular = "Note",
            NamePlural = "Notes",
            IconSingular = "icon-notepad",
            IconPlural = "icon-notepad",
            EntityType = typeof(Note),
            IdProperty = Property<Note>(nameof(Note.Id)),
            ForeignKeyProperty = Property<Note>(nameof(Note.NodeUdi)),
            NameFormat = x => ((Note)x).Text,
        };
        var note = new TalbezoEditorFieldsetConfig { Name = "Note" };
        note.Fields.Add(new TalbezoEditorFieldConfig { Property = Property<Note>(nameof(Note.Text)), Label = "Text", IsRequired = true });
        collection.Fieldsets.Add(note);
        return collection;
    }
}

public class PeopleDataViewsBuilder : TalbezoDataViewsBuilder<Person>
{
    public override IEnumerable<TalbezoDataViewSummary> GetDataViews() => new[]
    {
        new TalbezoDataViewSummary { Alias = "current", Name = "Current" },
        new TalbezoDataViewSummary { Alias = "left", Name = "Left" },
    };

    /// <summary>
    /// Any alias other than left, including current, an unknown alias or null, gives the people who
    /// have not left.
    /// </summary>
    public override Expression<Func<Person, bool>> GetDataViewWhereClause(string dataViewAlias)
        => dataViewAlias == "left" ? x => x.Left : x => !x.Left;
}

public class ExportSettings
{
    public string Separator { get; set; } = ",";
}

/// <summary>Exports the chosen people as a CSV file.</summary>
public class ExportPeopleAction : ITalbezoAction
{
    private readonly TalbezoConfig _config;
    private readonly TalbezoEntityService _entityService;

    public ExportPeopleAction(TalbezoConfig config, TalbezoEntityService entityService)
    {
        _config = config;
        _entityService = entityService;
    }

    public TalbezoActionResult Execute(string collectionAlias, object[] entityIds, object settings)
    {
        // A null settings object, or a null Separator, falls back to a comma.
        var separator = ((ExportSettings)settings)?.Separator ?? ",";
        var people = _entityService.GetEntitiesByIds(_config.Collections[collectionAlias], entityIds).Cast<Person>().ToList();
        var csv = string.Join("\n", people.Select(x => string.Join(separator, x.Id, x.Name, x.Email, x.Role)));
        return new TalbezoFileActionResult
        {
            Success = true,
            FileBytes = Encoding.UTF8.GetBytes(csv),
            FileName = "people.csv",
            FileType = "text/csv",
            Notification = new() { Title = "Exported", Description = $"{people.Count} people" },
        };
    }
}
