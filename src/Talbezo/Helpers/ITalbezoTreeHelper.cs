using Microsoft.AspNetCore.Http;

namespace Talbezo.Helpers;

/// <summary>Knows the nodes of one Umbraco tree: what a virtual sub tree under one of them keys its entities by.</summary>
public interface ITalbezoTreeHelper
{
    string TreeAlias { get; }

    /// <summary>The id that stays the same for the node wherever the tree is shown.</summary>
    string GetUniqueId(string id, FormCollection querystring);

    /// <summary>The node's path of ids from the root.</summary>
    string GetPath(string id);

    /// <summary>The value that a collection under the node keeps in its foreign key.</summary>
    string GetEntityId(string id);
}
