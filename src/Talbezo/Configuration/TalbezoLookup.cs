using System.Collections.Generic;

namespace Talbezo.Configuration;

/// <summary>Configuration items keyed by alias: an unknown alias gives null.</summary>
public class TalbezoLookup<T> : Dictionary<string, T>
    where T : class
{
    public TalbezoLookup()
    {
    }

    public TalbezoLookup(IEnumerable<T> items, System.Func<T, string> aliasOf)
    {
        foreach (var item in items)
        {
            base[aliasOf(item)] = item;
        }
    }

    public new T this[string alias]
    {
        get => alias != null && TryGetValue(alias, out var item) ? item : null;
        set => base[alias] = value;
    }
}
