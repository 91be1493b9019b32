/*
 * A context app that holds collections, placed relative to another app, with a visibility
 * expression that stays null unless set.
 */
using System;
using Talbezo.Configuration.ContextApps;

namespace Talbezo.Configuration;

public class TalbezoContextAppConfig : TalbezoCollectionSourceConfig
{
    public string Name { get; set; }

    public string Icon { get; set; }

    public string IconColor { get; set; }

    public int Ordinal { get; set; }

    public TalbezoRelativePositionConfig RelativePosition { get; set; }

    public Func<TalbezoContextAppVisibilityContext, bool> VisibilityExpression { get; set; }

    public override TalbezoLookup<TalbezoCollectionConfig> Collections { get; } = new();

    public TalbezoCollectionConfig AddCollection(TalbezoCollectionConfig collection)
    {
        // The context app is not a child item, so the collection's Path is the root string.
        collection.Parent = this;
        return Collections[collection.Alias] = collection;
    }
}
