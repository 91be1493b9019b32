/*
 * A dashboard that holds collections, with the sections it appears in and its access rules kept in
 * its visibility settings.
 */
using System.Collections.Generic;
using Umbraco.Cms.Core.Dashboards;

namespace Talbezo.Configuration;

public class TalbezoDashboardConfig : TalbezoCollectionSourceConfig
{
    public string Name { get; set; }

    public int Ordinal { get; set; }

    public TalbezoRelativePositionConfig RelativePosition { get; set; }

    public TalbezoDashboardVisibilityConfig Visibility { get; } = new();

    public override TalbezoLookup<TalbezoCollectionConfig> Collections { get; } = new();

    public TalbezoCollectionConfig AddCollection(TalbezoCollectionConfig collection)
    {
        // A collection with an existing alias replaces the old one. The dashboard becomes its
        // Parent, so its Path is the root string.
        collection.Parent = this;
        return Collections[collection.Alias] = collection;
    }
}

public class TalbezoDashboardVisibilityConfig
{
    /// <summary>The aliases of the sections the dashboard shows in.</summary>
    public List<string> Sections { get; } = new();

    public List<IAccessRule> AccessRules { get; } = new();
}
