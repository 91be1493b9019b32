// Stand-in for the Umbraco 13 host (Umbraco.Cms.Web.Common / Web.BackOffice / Infrastructure, not served here):
// one call registers what the back office would, on top of the real Umbraco.Cms.Core builder, and one call maps
// the back-office routes. At start it publishes Core's UmbracoApplicationStartingNotification, as Umbraco does.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Cache;
using Umbraco.Cms.Core.Composing;
using Umbraco.Cms.Core.Configuration.Models;
using Umbraco.Cms.Core.DependencyInjection;
using Umbraco.Cms.Core.Events;
using Umbraco.Cms.Core.IO;
using Umbraco.Cms.Core.Manifest;
using Umbraco.Cms.Core.Notifications;
using Umbraco.Cms.Core.Security;
using Umbraco.Cms.Core.Serialization;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Strings;
using Umbraco.Cms.Core.Trees;
using Umbraco.Cms.Web.BackOffice.Trees;
using Umbraco.Extensions;

namespace Umbraco.Cms.StandIn;

public static class UmbracoStandInHost
{
    public static IUmbracoBuilder AddUmbracoStandIn(this WebApplicationBuilder builder)
    {
        CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("en-US");

        // Umbraco's own registrations that need Infrastructure would fail the build-time validation.
        builder.Host.UseDefaultServiceProvider(x => x.ValidateOnBuild = x.ValidateScopes = false);

        var loggerFactory = LoggerFactory.Create(x => x.AddConsole());
        var assemblyProvider = new DefaultUmbracoAssemblyProvider(Assembly.Load(builder.Environment.ApplicationName), loggerFactory, null);
        var typeLoader = new TypeLoader(new TypeFinder(loggerFactory.CreateLogger<TypeFinder>(), assemblyProvider, null), loggerFactory.CreateLogger<TypeLoader>(), null);

        var services = builder.Services;

        // Core registers its own services as the builder is made; those that need Infrastructure are then replaced.
        var umbracoBuilder = new UmbracoBuilder(services, builder.Configuration, typeLoader);
        services.AddControllers().ConfigureApplicationPartManager(x =>
        {
            // As Umbraco does: the controllers of every assembly that builds on Umbraco.
            foreach (var assembly in assemblyProvider.Assemblies.Where(a => x.ApplicationParts.All(p => p.Name != a.GetName().Name)))
            {
                x.ApplicationParts.Add(new AssemblyPart(assembly));
            }
        }).AddNewtonsoftJson();
        services.AddHttpContextAccessor();
        services.AddSingleton<Core.Hosting.IHostingEnvironment, HostingEnvironmentStandIn>();
        services.AddSingleton<IIOHelper, IOHelperLinux>();
        services.AddSingleton<IShortStringHelper>(new DefaultShortStringHelper(new DefaultShortStringHelperConfig().WithDefault(new RequestHandlerSettings())));
        services.AddSingleton<JsonSerializerStandIn>();
        services.AddSingleton<IJsonSerializer>(x => x.GetRequiredService<JsonSerializerStandIn>());
        services.AddSingleton<IConfigurationEditorJsonSerializer>(x => x.GetRequiredService<JsonSerializerStandIn>());
        services.AddSingleton<IEditorConfigurationParser, EditorConfigurationParserStandIn>();
        services.AddSingleton<IMenuItemCollectionFactory, MenuItemCollectionFactory>();
        services.AddSingleton(x => new LocalizedTextServiceFileSources(
            x.GetRequiredService<ILogger<LocalizedTextServiceFileSources>>(),
            x.GetRequiredService<AppCaches>(),
            new DirectoryInfo(x.GetRequiredService<Core.Hosting.IHostingEnvironment>().MapPathContentRoot("config/lang")),
            Array.Empty<LocalizedTextServiceSupplementaryFileSource>(),
            new EmbeddedFileProvider(typeof(Constants).Assembly, "Umbraco.Cms.Core.EmbeddedResources.Lang").GetDirectoryContents(string.Empty)));
        services.AddSingleton<IBackOfficeSecurityAccessor, BackOfficeSecurityStandIn>();
        services.AddSingleton(x => StandInProxy<IEntityService>.Create(ActivatorUtilities.CreateInstance<EntityServiceStandIn>(x)));
        services.AddSingleton(x => StandInProxy<IDataTypeService>.Create(ActivatorUtilities.CreateInstance<DataTypeServiceStandIn>(x)));
        services.AddSingleton(StandInProxy<IManifestParser>.Create(new ManifestParserStandIn()));

        var treeControllers = typeLoader.GetTypesWithAttribute<TreeControllerBase, TreeAttribute>().ToList();
        services.AddSingleton(new TreeCollection(() => treeControllers.Select(x => (x, Attribute: x.GetCustomAttribute<TreeAttribute>()!)).Select(x =>
            new Tree(x.Attribute.SortOrder, x.Attribute.SectionAlias, x.Attribute.TreeGroup, x.Attribute.TreeAlias, x.Attribute.TreeTitle, x.Attribute.TreeUse, x.x, x.Attribute.IsSingleNodeTree))));
        services.AddSingleton(new UmbracoApiControllerTypeCollection(() => typeLoader.GetTypes<ControllerBase>()));
        services.AddHostedService<ApplicationStartingPublisher>();

        return umbracoBuilder;
    }

    public static WebApplication UseUmbracoStandIn(this WebApplication app)
    {
        app.MapControllerRoute("umbraco-backoffice", "umbraco/backoffice/{area:exists}/{controller}/{action}/{id?}");
        return app;
    }

    private sealed class ApplicationStartingPublisher : IHostedService
    {
        private readonly IEventAggregator _eventAggregator;

        public ApplicationStartingPublisher(IEventAggregator eventAggregator) => _eventAggregator = eventAggregator;

        /// <summary>
        /// Only the starting notification is published here, with RuntimeLevel.Run and no restart,
        /// whereas Umbraco's runtime also publishes UmbracoApplicationStartedNotification once it
        /// has started.
        /// </summary>
        public Task StartAsync(CancellationToken cancellationToken)
            => _eventAggregator.PublishAsync(new UmbracoApplicationStartingNotification(RuntimeLevel.Run, false), cancellationToken);

        /// <summary>
        /// Stopping publishes nothing here, whereas Umbraco's runtime publishes its application
        /// stopping and stopped notifications.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
