/*
 * Request bodies posted by the back office. The settings post model carries the posted property
 * values and, through IHaveUploadedFiles, a list that the binder fills with saved uploads. The
 * entity and action posts build on it, adding the collection alias and their target ids. The find
 * model carries paging, search, filter, data view and ordering criteria.
 */
using System.Collections.Generic;
using Talbezo.Configuration.Actions;
using Umbraco.Cms.Core.Models.ContentEditing;
using Umbraco.Cms.Core.Models.Editors;

namespace Talbezo.Web.Models;

/// <summary>The values of an editor's fields, and the files posted with them.</summary>
public class TalbezoSettingsPostModel : IHaveUploadedFiles
{
    public List<ContentPropertyBasic> Properties { get; set; } = new();

    /// <summary>
    /// Getter-only, so a binder adds files to this list rather than replacing it.
    /// </summary>
    public List<ContentPropertyFile> UploadedFiles { get; } = new();
}

public class TalbezoEntityPostModel : TalbezoSettingsPostModel
{
    public string CollectionAlias { get; set; }

    public object Id { get; set; }

    public object ParentId { get; set; }

    public bool Create { get; set; }

    public string Name { get; set; }
}

public class TalbezoActionPostModel : TalbezoSettingsPostModel
{
    public string CollectionAlias { get; set; }

    public string ActionAlias { get; set; }

    public TalbezoActionType ActionType { get; set; }

    public object[] Ids { get; set; }
}

public class TalbezoFindEntitiesPostModel
{
    public string CollectionAlias { get; set; }

    public object ParentId { get; set; }

    public string ParentTreeId { get; set; }

    /// <summary>
    /// When a post omits paging, deserialization keeps these initial values: page 1, with 20
    /// entities a page.
    /// </summary>
    public int PageNumber { get; set; } = 1;

    public int PageSize { get; set; } = 20;

    public string Query { get; set; }

    public Dictionary<string, string> Filters { get; set; }

    public string DataViewAlias { get; set; }

    public string OrderBy { get; set; }

    public string OrderDirection { get; set; }
}
