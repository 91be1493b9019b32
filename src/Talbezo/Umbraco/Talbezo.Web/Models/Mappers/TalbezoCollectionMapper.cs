/*
 * Builds the collection display model for the back office from a collection's configuration.
 * Permissions are worked out for the current user's groups, and the search, filter, card, data
 * view and list view settings are flattened into simple shapes.
 */
using System;
using System.Linq;
using Talbezo.Configuration;
using Talbezo.Configuration.Collections;
using Talbezo.Extensions;

namespace Talbezo.Web.Models.Mappers
{
    public class TalbezoCollectionMapper
    {
        public class DisplayModelMappingContext
        {
            public TalbezoCollectionSourceConfig CollectionSource { get; set; }
            public TalbezoCollectionConfig Collection { get; set; }
            public bool IncludeListView { get; set; }
            public IServiceProvider ServiceProvider { get; set; }
        }

        public TalbezoCollectionDisplayModel ToDisplayModel(DisplayModelMappingContext ctx)
        {
            var collection = ctx.Collection;
            // The create, update and delete expressions are invoked with the current back-office
            // user's groups, or with none when there is no user.
            var permissionCtx = new TalbezoCollectionPermissionContext
            {
                UserGroups = ctx.ServiceProvider.GetCurrentUserGroups(),
                ServiceProvider = ctx.ServiceProvider,
            };

            // IsSearchable is true when at least one searchable property is set. DataViews is null
            // when the collection has no data views builder, and ListViewFields is null unless the
            // context asks for the list view. Filters and list fields use the property name as
            // their alias.
            return new TalbezoCollectionDisplayModel
            {
                Alias = collection.Alias,
                CollectionSourceAlias = ctx.CollectionSource.Alias,
                NameSingular = collection.NameSingular,
                NamePlural = collection.NamePlural,
                IconSingular = collection.IconSingular,
                IconPlural = collection.IconPlural,
                IconColor = collection.IconColor,
                CanCreate = collection.CanCreateExpression.Invoke(permissionCtx),
                CanUpdate = collection.CanUpdateExpression.Invoke(permissionCtx),
                CanDelete = collection.CanDeleteExpression.Invoke(permissionCtx),
                IsSearchable = collection.SearchableProperties.Count > 0,
                Filters = collection.FilterableProperties.Select(x => new { Alias = x.Property.Name, x.Label }).ToList(),
                Cards = collection.Cards.Select(x => new { x.Alias, x.Name, x.Icon, x.Color }).ToList(),
                DataViews = collection.DataViewsBuilder?.Resolve(ctx.ServiceProvider).GetDataViews().ToList(),
                ListViewFields = ctx.IncludeListView
                    ? collection.ListViewFields.Select(x => new { Alias = x.Property.Name, x.Heading }).ToList()
                    : null,
            };
        }
    }
}
