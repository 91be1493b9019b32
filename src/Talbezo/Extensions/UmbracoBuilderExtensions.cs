using System;
using Microsoft.Extensions.DependencyInjection;
using Talbezo.Configuration;
using Talbezo.Events;
using Talbezo.Resolvers;
using Talbezo.Web;
using Talbezo.Web.Helpers;
using Talbezo.Services;
using Talbezo.Web.Events.Handlers;
using Umbraco.Cms.Core.DependencyInjection;
using Umbraco.Cms.Core.Notifications;
using Umbraco.Extensions;

namespace Talbezo.Extensions;

public static class UmbracoBuilderExtensions
{
    /// <summary>Adds Talbezo to the site, with the configuration that <paramref name="configure"/> writes.</summary>
    public static IUmbracoBuilder AddTalbezo(this IUmbracoBuilder builder, Action<TalbezoConfig> configure)
    {
        var config = new TalbezoConfig();
        configure(config);

        builder.Services.AddSingleton(config);
        builder.Services.AddSingleton(new Lazy<TalbezoConfig>(config));
        builder.Services.AddScoped<TalbezoEntityService>();
        builder.Services.AddSingleton<ScopedExecutionContext>();
        builder.Services.AddSingleton<ITalbezoNodeUdiResolver, TalbezoNodeUdiResolver>();
        builder.Services.AddSingleton<UmbracoUIHelper>();

        builder.AddNotificationHandler<UmbracoApplicationStartingNotification, PublishTalbezoStarting>();
        builder.AddNotificationHandler<TalbezoStartingNotification, CreateUmbracoUIElements>();
        builder.AddNotificationHandler<SendingContentNotification, RepositionTalbezoContextApps>();
        builder.AddNotificationHandler<SendingMediaNotification, RepositionTalbezoContextApps>();
        builder.AddNotificationHandler<SendingMemberNotification, RepositionTalbezoContextApps>();

        return builder;
    }
}
