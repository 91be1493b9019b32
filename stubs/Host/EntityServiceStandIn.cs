// Stand-in for Umbraco's entity service (its implementation needs Umbraco.Cms.Infrastructure and a content
// database, not had here): the site's content items, read from the setting StandIn:Content
// (a list of { Id, Key, ParentId, Name, ContentTypeAlias }), found by id or key.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Models.Entities;

namespace Umbraco.Cms.StandIn;

public class EntityServiceStandIn
{
    private readonly List<DocumentEntitySlim> _content = new();

    public EntityServiceStandIn(IConfiguration configuration)
    {
        foreach (var item in configuration.GetSection("StandIn:Content").GetChildren())
        {
            var entity = new DocumentEntitySlim
            {
                Id = item.GetValue<int>("Id"),
                Key = item.GetValue<Guid>("Key"),
                ParentId = item.GetValue("ParentId", Constants.System.Root),
                Name = item["Name"],
                ContentTypeAlias = item["ContentTypeAlias"],
                NodeObjectType = Constants.ObjectTypes.Document,
            };
            var parent = _content.FirstOrDefault(x => x.Id == entity.ParentId);
            entity.Path = (parent?.Path ?? Constants.System.RootString) + "," + entity.Id;
            entity.Level = entity.Path.Count(x => x == ',');
            _content.Add(entity);
        }
    }

    public IEntitySlim Get(int id) => _content.FirstOrDefault(x => x.Id == id);

    public IEntitySlim Get(Guid key) => _content.FirstOrDefault(x => x.Key == key);
}
