/*
 * The root of the configuration. Four alias lookups hold the sections, with-sections, dashboards
 * and context apps that have been added. Trees, Collections, CollectionSourceMap and
 * VirtualSubTrees are worked out from them on each read, so they show items added later. Each read
 * returns a new lookup, so writing into one changes nothing that is stored.
 */
using System.Collections.Generic;
using System.Linq;

namespace Talbezo.Configuration;

public class TalbezoConfig
{
    public TalbezoLookup<TalbezoSectionConfig> Sections { get; } = new();

    public TalbezoLookup<TalbezoWithSectionConfig> WithSections { get; } = new();

    public TalbezoLookup<TalbezoDashboardConfig> Dashboards { get; } = new();

    public TalbezoLookup<TalbezoContextAppConfig> ContextApps { get; } = new();

    /// <summary>Every Talbezo tree, in new and in existing sections.</summary>
    public TalbezoLookup<TalbezoTreeConfig> Trees
        => new(Sections.Values.Concat(WithSections.Values).SelectMany(x => x.Trees.Values));

    /// <summary>
    /// Where two sources hold a collection with the same alias, the later one wins, in the order
    /// sections, with-sections, dashboards, context apps.
    /// </summary>
    public TalbezoLookup<TalbezoCollectionConfig> Collections
        => new(SourcedCollections.Select(x => x.Collection));

    /// <summary>Collection alias to the section, dashboard or context app holding the collection.</summary>
    public TalbezoLookup<TalbezoCollectionSourceConfig> CollectionSourceMap
    {
        get
        {
            var map = new TalbezoLookup<TalbezoCollectionSourceConfig>();
            foreach (var (source, collection) in SourcedCollections)
            {
                map[collection.Alias] = source;
            }

            return map;
        }
    }

    /// <summary>
    /// Only direct children of with-trees are taken, so a virtual sub tree nested below another
    /// item is not listed.
    /// </summary>
    public TalbezoLookup<TalbezoVirtualSubTreeConfig> VirtualSubTrees
        => new(WithSections.Values.SelectMany(x => x.WithTrees.Values).SelectMany(x => x.Children.Values).OfType<TalbezoVirtualSubTreeConfig>());

    private IEnumerable<(TalbezoCollectionSourceConfig Source, TalbezoCollectionConfig Collection)> SourcedCollections
        => Sections.Values.Concat<TalbezoCollectionSourceConfig>(WithSections.Values).Concat(Dashboards.Values).Concat(ContextApps.Values)
            .SelectMany(source => source.Collections.Values.Select(collection => (source, collection)));

    public T AddSection<T>(T section)
        where T : TalbezoSectionConfig
    {
        // The type is tested at run time, so a with-section passed as TalbezoSectionConfig still
        // goes to WithSections and never to Sections.
        if (section is TalbezoWithSectionConfig withSection)
        {
            WithSections[section.Alias] = withSection;
        }
        else
        {
            Sections[section.Alias] = section;
        }

        return section;
    }

    public TalbezoDashboardConfig AddDashboard(TalbezoDashboardConfig dashboard) => Dashboards[dashboard.Alias] = dashboard;

    public TalbezoContextAppConfig AddContextApp(TalbezoContextAppConfig contextApp) => ContextApps[contextApp.Alias] = contextApp;
}
