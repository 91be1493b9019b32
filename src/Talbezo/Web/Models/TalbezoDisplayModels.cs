/*
 * Plain data holders with no behaviour of their own, shaped for the back office. A section names
 * its tree, and a dashboard lists the aliases of the collections it shows. A collection carries
 * names, icons, create, update and delete flags, and untyped lists of filters, cards, data views
 * and list view fields. An entity row carries an id, name, icon, edit path and optional field
 * values. The edit models group Umbraco property displays into named fieldsets, and the entity
 * edit model adds identity, notifications and errors.
 */
using System.Collections.Generic;
using Umbraco.Cms.Core.Models.ContentEditing;

namespace Talbezo.Web.Models;

public class TalbezoSectionDisplayModel
{
    public string Alias { get; set; }

    public string Name { get; set; }

    public string TreeAlias { get; set; }
}

public class TalbezoDashboardDisplayModel
{
    public string Alias { get; set; }

    public string Name { get; set; }

    public IEnumerable<string> CollectionAliases { get; set; }
}

public class TalbezoCollectionDisplayModel
{
    public string Alias { get; set; }

    /// <summary>The section, dashboard or context app the collection is shown in.</summary>
    public string CollectionSourceAlias { get; set; }

    public string NameSingular { get; set; }

    public string NamePlural { get; set; }

    public string IconSingular { get; set; }

    public string IconPlural { get; set; }

    public string IconColor { get; set; }

    public bool CanCreate { get; set; }

    public bool CanUpdate { get; set; }

    public bool CanDelete { get; set; }

    public bool IsSearchable { get; set; }

    /// <summary>
    /// Filters, cards and data views are typed as object, so this model puts no shape on their
    /// elements.
    /// </summary>
    public IEnumerable<object> Filters { get; set; }

    public IEnumerable<object> Cards { get; set; }

    public IEnumerable<object> DataViews { get; set; }

    /// <summary>The list view's fields, where the list view is asked for.</summary>
    public IEnumerable<object> ListViewFields { get; set; }
}

public class TalbezoEntityDisplayModel
{
    /// <summary>
    /// The id is typed as object, so collections keyed by int, Guid, string or any other type share
    /// this model.
    /// </summary>
    public object Id { get; set; }

    public string Name { get; set; }

    public string Icon { get; set; }

    public string EditPath { get; set; }

    /// <summary>The list view's field values by property alias, where the fields are rendered.</summary>
    public IDictionary<string, object> Fields { get; set; }
}

public class TalbezoEditorFieldsetDisplayModel
{
    public string Name { get; set; }

    public IEnumerable<ContentPropertyDisplay> Properties { get; set; }
}

public class TalbezoSettingsEditModel
{
    public IEnumerable<TalbezoEditorFieldsetDisplayModel> Fieldsets { get; set; }
}

public class TalbezoEntityEditModel : TalbezoSettingsEditModel
{
    public string CollectionAlias { get; set; }

    public object Id { get; set; }

    public string Name { get; set; }

    /// <summary>
    /// Getter-only and created with the model, so it is never null and callers add notifications to
    /// it rather than assign a list.
    /// </summary>
    public List<BackOfficeNotification> Notifications { get; } = new();

    public IDictionary<string, object> Errors { get; set; }
}
