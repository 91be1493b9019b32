/*
 * Section and tree configuration. A new section holds Talbezo trees, while a with-section for an
 * existing Umbraco section also holds with-trees whose children are virtual sub trees. Below a
 * tree, groups and folders nest further items, and a section's Collections gathers the collection
 * configs found at any depth, worked out again on each read.
 */
using System.Linq;

namespace Talbezo.Configuration;

public interface ITalbezoSectionConfig
{
    string Alias { get; }

    TalbezoLookup<TalbezoTreeConfig> Trees { get; }
}

public interface ITalbezoTreeConfig
{
    string Alias { get; }

    TalbezoLookup<TalbezoChildItemConfig> Items { get; }
}

public class TalbezoSectionConfig : TalbezoCollectionSourceConfig, ITalbezoSectionConfig
{
    public string Name { get; set; }

    public int Ordinal { get; set; }

    public TalbezoRelativePositionConfig RelativePosition { get; set; }

    public TalbezoLookup<TalbezoTreeConfig> Trees { get; } = new();

    /// <summary>
    /// Items covers all descendants, so in the example team section both people, in the staff
    /// group, and alumni, in the archive folder, are found.
    /// </summary>
    public override TalbezoLookup<TalbezoCollectionConfig> Collections
        => new(Trees.Values.SelectMany(x => x.Items.Values).OfType<TalbezoCollectionConfig>());

    public TalbezoTreeConfig AddTree(TalbezoTreeConfig tree)
    {
        // The section becomes the tree's Parent, which SectionAlias reads. Since the section is
        // not a child item, the tree's Path is the root string.
        tree.Parent = this;
        Trees[tree.Alias] = tree;
        return tree;
    }
}

/// <summary>An existing Umbraco section, extended with Talbezo trees and with virtual sub trees on its own trees.</summary>
public class TalbezoWithSectionConfig : TalbezoSectionConfig
{
    public TalbezoLookup<TalbezoWithTreeConfig> WithTrees { get; } = new();

    public override TalbezoLookup<TalbezoCollectionConfig> Collections
        => new(base.Collections.Values.Concat(WithTrees.Values.SelectMany(x => x.Items.Values).OfType<TalbezoCollectionConfig>()));

    public TalbezoWithTreeConfig AddWithTree(TalbezoWithTreeConfig tree)
    {
        tree.Parent = this;
        WithTrees[tree.Alias] = tree;
        return tree;
    }
}

public class TalbezoTreeConfig : TalbezoParentItemConfig, ITalbezoTreeConfig
{
    public string Name { get; set; }

    public string Icon { get; set; }

    public string IconColor { get; set; }

    public string GroupAlias { get; set; }

    public string GroupName { get; set; }

    public TalbezoRelativePositionConfig RelativePosition { get; set; }

    public string SectionAlias => Parent?.Alias;

    /// <summary>
    /// Only groups directly under the tree are included.
    /// </summary>
    public TalbezoLookup<TalbezoTreeGroupConfig> Groups => new(Children.Values.OfType<TalbezoTreeGroupConfig>());
}

/// <summary>An existing Umbraco tree: its children are virtual sub trees.</summary>
public class TalbezoWithTreeConfig : TalbezoParentItemConfig, ITalbezoTreeConfig
{
}

public class TalbezoTreeGroupConfig : TalbezoParentItemConfig
{
    public string Name { get; set; }
}

public class TalbezoFolderConfig : TalbezoParentItemConfig
{
    public string Name { get; set; }

    public string Icon { get; set; }

    public string IconColor { get; set; }
}

public class TalbezoVirtualSubTreeConfig : TalbezoParentItemConfig
{
    public System.Func<Builders.VirtualSubTrees.TalbezoVirtualSubTreeFilterContext, bool> VisibilityExpression { get; set; }

    public TalbezoRelativePositionConfig RelativePosition { get; set; }

    public string TreeAlias => Parent?.Alias;

    /// <summary>
    /// The with-tree's parent is the with-section, so for the example projectNotes sub tree,
    /// TreeAlias is the content tree alias and SectionAlias is the content section alias.
    /// </summary>
    public string SectionAlias => (Parent as TalbezoChildItemConfig)?.Parent?.Alias;
}
