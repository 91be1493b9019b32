/*
 * A dictionary of configuration items keyed by alias. Its indexer hides the base one, so getting a
 * null alias returns null instead of throwing.
 */
using System.Collections.Generic;

namespace Talbezo.Configuration;

/// <summary>Configuration items keyed by alias: an unknown alias gives null.</summary>
public class TalbezoLookup<T> : Dictionary<string, T>
    where T : TalbezoItemConfig
{
    public TalbezoLookup()
    {
    }

    public TalbezoLookup(IEnumerable<T> items)
    {
        foreach (var item in items)
        {
            // For items with the same alias, the last one wins.
            base[item.Alias] = item;
        }
    }

    public new T this[string alias]
    {
        get => alias != null && TryGetValue(alias, out var item) ? item : null;
        set => base[alias] = value;
    }
}
