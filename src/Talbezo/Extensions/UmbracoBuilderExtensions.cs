/*
 * Registers Talbezo with Umbraco's builder. It runs the caller's configuration delegate once, then
 * registers the resulting config, the services, the mappers and the licensing parts in the
 * container, and wires Umbraco notifications to Talbezo handlers. Most services are singletons;
 * the entity service and the entity validator are scoped. Talbezo's own starting notification gets
 * a handler of its own, separate from the one for Umbraco's starting notification.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Talbezo.Configuration;
using Talbezo.Events;
using Talbezo.Helpers;
using Talbezo.Licensing;
using Talbezo.Resolvers;
using Talbezo.Web;
using Talbezo.Web.Helpers;
using Talbezo.Web.Licensing;
using Talbezo.Web.Models.Mappers;
using Talbezo.Web.WebApi.Validation;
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
        // The delegate runs here, at registration, so the config is complete before any service is
        // resolved. That one instance is then shared as a singleton.
        configure(config);

        builder.Services.AddSingleton(config);
        builder.Services.AddSingleton(new Lazy<TalbezoConfig>(config));
        builder.Services.AddScoped<TalbezoEntityService>();
        builder.Services.AddSingleton<ScopedExecutionContext>();
        builder.Services.AddSingleton<ITalbezoNodeUdiResolver, TalbezoNodeUdiResolver>();
        builder.Services.AddSingleton<UmbracoUIHelper>();
        builder.Services.AddSingleton<UmbracoDataTypeHelper>();
        builder.Services.AddSingleton<UmbracoPropertyMapper>();
        builder.Services.AddSingleton<TalbezoSectionMapper>();
        builder.Services.AddSingleton<TalbezoCollectionMapper>();
        builder.Services.AddSingleton<TalbezoDashboardMapper>();
        builder.Services.AddSingleton<TalbezoEditorMapper>();
        builder.Services.AddSingleton<TalbezoEntityMapper>();
        builder.Services.AddSingleton<TalbezoSettingsMapper>();
        builder.Services.AddSingleton<TalbezoMapperContext>();
        builder.Services.AddScoped<TalbezoEntityValidator>();
        builder.Services.AddSingleton<LicensingServerClient>();
        builder.Services.AddSingleton<InstanceIdLicensingFingerprinter>();
        // There are two ILicensingFingerprinter registrations. The first forwards to the
        // InstanceIdLicensingFingerprinter singleton registered above, so both service types share
        // one instance; the second adds DomainLicensingFingerprinter. An
        // IEnumerable<ILicensingFingerprinter> yields both, in this order, and that is what
        // LicensingService receives.
        builder.Services.AddSingleton<ILicensingFingerprinter>(x => x.GetRequiredService<InstanceIdLicensingFingerprinter>());
        builder.Services.AddSingleton<ILicensingFingerprinter, DomainLicensingFingerprinter>();
        builder.Services.AddSingleton<LicensingService>();
        builder.Services.AddSingleton<ITalbezoTreeHelper, TalbezoContentTreeHelper>();

        builder.AddNotificationHandler<UmbracoApplicationStartingNotification, PublishTalbezoStarting>();
        builder.AddNotificationHandler<TalbezoStartingNotification, CreateUmbracoUIElements>();
        // One handler type serves the content, media and member sending notifications.
        builder.AddNotificationHandler<SendingContentNotification, RepositionTalbezoContextApps>();
        builder.AddNotificationHandler<SendingMediaNotification, RepositionTalbezoContextApps>();
        builder.AddNotificationHandler<SendingMemberNotification, RepositionTalbezoContextApps>();
        builder.AddNotificationHandler<ServerVariablesParsingNotification, InjectTalbezoWebServerVariables>();
        builder.AddNotificationAsyncHandler<TreeNodesRenderingNotification, InjectTalbezoVirtualSubTrees>();

        return builder;
    }
}
