/*
 * Builds a backoffice content app from one context app configuration. GetContentAppFor first
 * rejects sources that are not saved Umbraco entities. If a visibility expression is configured,
 * it then runs that expression through the scoped execution context, passing the source, the user
 * groups and a service provider. Only when both checks pass does it build a ContentApp whose view
 * model carries the entity's resolved UDI and an optional relative position.
 */
using System;
using System.Collections.Generic;
using Talbezo.Configuration;
using Talbezo.Configuration.ContextApps;
using Talbezo.Resolvers;
using Talbezo.Web.Models;
using Umbraco.Cms.Core.Models.ContentEditing;
using Umbraco.Cms.Core.Models.Entities;
using Umbraco.Cms.Core.Models.Membership;

namespace Talbezo.Web.Factories;

internal class TalbezoContextAppFactory : IContentAppFactory
{
    private readonly TalbezoContextAppConfig _config;
    private readonly ITalbezoNodeUdiResolver _nodeUdiResolver;
    private readonly ScopedExecutionContext _scopedContext;

    public TalbezoContextAppFactory(
        TalbezoContextAppConfig config,
        ITalbezoNodeUdiResolver nodeUdiResolver,
        ScopedExecutionContext scopedContext)
    {
        _config = config;
        _nodeUdiResolver = nodeUdiResolver;
        _scopedContext = scopedContext;
    }

    public ContentApp? GetContentAppFor(object source, IEnumerable<IReadOnlyUserGroup> userGroups)
    {
        // Only saved umbraco entities
        if (source is not IUmbracoEntity { HasIdentity: true } umbracoEntity)
        {
            return null;
        }

        // Check visibilty
        if (_config.VisibilityExpression != null &&
            !_scopedContext.Execute(services => _config.VisibilityExpression.Invoke(new()
            {
                Source = source,
                UserGroups = userGroups,
                ServiceProvider = services
            })))
        {
            return null;
        }

        // Create UI
        var app = new ContentApp
        {
            Alias = _config.Alias,
            Name = _config.Name,
            Icon = _config.Icon + (!string.IsNullOrWhiteSpace(_config.IconColor) ? " color-" + _config.IconColor : ""),
            View = "/App_Plugins/Talbezo/backoffice/talbezo/contextapp.html",
            ViewModel = new TalbezoContextAppViewModel
            {
                NodeUdi = _nodeUdiResolver.Resolve(umbracoEntity).ToString(),
                RelativePosition = _config.RelativePosition is null
                    ? null
                    : new TalbezoContextAppRelativePositionViewModel
                    {
                        Target = _config.RelativePosition.TargetAlias,
                        Type = _config.RelativePosition.Type.ToString()
                    }
            },
            Weight = 0
        };

        return app;
    }
}
