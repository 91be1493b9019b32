using System.Collections.Generic;
using System.Linq;

namespace Talbezo.Configuration;

public abstract class TalbezoItemConfig
{
    public string Alias { get; set; }
}

public abstract class TalbezoChildItemConfig : TalbezoItemConfig
{
    public TalbezoItemConfig Parent { get; internal set; }

    public int Ordinal { get; set; }

    /// <summary>The tree path of the item: the root, then each parent item below the tree.</summary>
    public string Path => Parent is TalbezoChildItemConfig parent ? $"{parent.Path},{Alias}" : Umbraco.Cms.Core.Constants.System.RootString;
}

public abstract class TalbezoParentItemConfig : TalbezoChildItemConfig
{
    public TalbezoLookup<TalbezoChildItemConfig> Children { get; } = new();

    /// <summary>All the descendants of the item, by alias.</summary>
    public TalbezoLookup<TalbezoChildItemConfig> Items => new(Descendants);

    private IEnumerable<TalbezoChildItemConfig> Descendants
        => Children.Values.SelectMany(x => x is TalbezoParentItemConfig parent ? parent.Descendants.Prepend(x) : new[] { x });

    public T AddChild<T>(T child)
        where T : TalbezoChildItemConfig
    {
        child.Parent = this;
        Children[child.Alias] = child;
        return child;
    }
}

/// <summary>A section, dashboard or context app: what holds collections.</summary>
public abstract class TalbezoCollectionSourceConfig : TalbezoItemConfig
{
    public abstract TalbezoLookup<TalbezoCollectionConfig> Collections { get; }
}

public class TalbezoRelativePositionConfig
{
    public TalbezoRelativePositionType Type { get; set; }

    public string TargetAlias { get; set; }

    /// <summary>For a virtual sub tree: the tree node it is placed before or after.</summary>
    public System.Predicate<Umbraco.Cms.Core.Trees.TreeNode> MatchExp { get; set; }
}

public enum TalbezoRelativePositionType
{
    Before,
    After,
}
