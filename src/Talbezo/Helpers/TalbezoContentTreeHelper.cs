using System;
using Microsoft.AspNetCore.Http;
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Models.Entities;
using Umbraco.Cms.Core.Services;

namespace Talbezo.Helpers;

/// <summary>The nodes of Umbraco's content tree, by id or key: a collection under a node keys its entities by the node's Udi.</summary>
public class TalbezoContentTreeHelper : ITalbezoTreeHelper
{
    private readonly IEntityService _entityService;

    public TalbezoContentTreeHelper(IEntityService entityService) => _entityService = entityService;

    public string TreeAlias => Constants.Trees.Content;

    public string GetUniqueId(string id, FormCollection querystring) => Get(id)?.Key.ToString("N");

    public string GetPath(string id) => Get(id)?.Path;

    public string GetEntityId(string id) => Get(id) is { } entity ? Udi.Create(Constants.UdiEntityType.Document, entity.Key).ToString() : null;

    private IEntitySlim Get(string id)
        => int.TryParse(id, out var intId) ? _entityService.Get(intId)
            : Guid.TryParse(id, out var key) ? _entityService.Get(key)
            : null;
}
