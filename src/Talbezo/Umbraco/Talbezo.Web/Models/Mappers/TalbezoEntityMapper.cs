/*
 * Maps collection entities to list and edit models and applies posted editor values to them.
 * Display models carry the id, name, icon, an edit path and, optionally, the list view field
 * values. Edit and post mapping hand the fieldset work to TalbezoEditorMapper, which picks the
 * visible fields for the entity and editor mode.
 */
using System;
using System.Linq;
using Talbezo.Configuration;
using Talbezo.Configuration.Editors;
using Talbezo.Extensions;

namespace Talbezo.Web.Models.Mappers
{
    public class TalbezoEntityMapper
    {
        private readonly TalbezoEditorMapper _editorMapper;

        public TalbezoEntityMapper(TalbezoEditorMapper editorMapper)
        {
            _editorMapper = editorMapper;
        }

        public class DisplayModelMappingContext
        {
            public TalbezoCollectionSourceConfig CollectionSource { get; set; }
            public TalbezoCollectionConfig Collection { get; set; }
            public object Entity { get; set; }
            public bool RenderFieldViews { get; set; }
            public string ParentTreeId { get; set; }
            public IServiceProvider ServiceProvider { get; set; }
        }

        public TalbezoEntityDisplayModel ToDisplayModel(DisplayModelMappingContext ctx)
        {
            var id = ctx.Entity.GetPropertyValue(ctx.Collection.IdProperty);
            // The edit path joins the parent tree id when given, the collection alias and the id
            // with '!'. Source "shop", parent "1050", collection "orders" and id 7 give
            // "shop/talbezo/edit/1050!orders!7", or "shop/talbezo/edit/orders!7" with no parent.
            // Fields holds list view values keyed by property name, and only when field views are
            // rendered.
            return new TalbezoEntityDisplayModel
            {
                Id = id,
                Name = GetName(ctx.Collection, ctx.Entity),
                Icon = ctx.Collection.IconSingular,
                EditPath = $"{ctx.CollectionSource.Alias}/talbezo/edit/{(ctx.ParentTreeId != null ? ctx.ParentTreeId + "!" : "")}{ctx.Collection.Alias}!{id}",
                Fields = ctx.RenderFieldViews
                    ? ctx.Collection.ListViewFields.ToDictionary(x => x.Property.Name, x => ctx.Entity.GetPropertyValue(x.Property))
                    : null,
            };
        }

        public class EditModelMappingContext
        {
            public TalbezoCollectionSourceConfig CollectionSource { get; set; }
            public TalbezoCollectionConfig Collection { get; set; }
            public object Entity { get; set; }
            public TalbezoEditorMode EditorMode { get; set; }
            public IServiceProvider ServiceProvider { get; set; }
        }

        public TalbezoEntityEditModel ToEditModel(EditModelMappingContext ctx)
        {
            // With no entity a new instance is made, so fieldsets show the type's initial values.
            // The id is left null in create mode, and the name is null when no entity was given.
            var entity = ctx.Entity ?? Activator.CreateInstance(ctx.Collection.EntityType);
            return new TalbezoEntityEditModel
            {
                CollectionAlias = ctx.Collection.Alias,
                Id = ctx.EditorMode == TalbezoEditorMode.Create ? null : entity.GetPropertyValue(ctx.Collection.IdProperty),
                Name = ctx.Entity != null ? GetName(ctx.Collection, ctx.Entity) : null,
                Fieldsets = _editorMapper.ToEditModel(new TalbezoEditorMapper.EditModelMappingContext
                {
                    FieldsetsContainer = ctx.Collection,
                    ContainerAlias = ctx.Collection.Alias,
                    Entity = entity,
                    EditorMode = ctx.EditorMode,
                    ServiceProvider = ctx.ServiceProvider,
                }),
            };
        }

        public class PostModelMappingContext
        {
            public TalbezoCollectionSourceConfig CollectionSource { get; set; }
            public TalbezoCollectionConfig Collection { get; set; }
            public TalbezoEntityPostModel PostModel { get; set; }
            public object Entity { get; set; }
            public TalbezoEditorMode EditorMode { get; set; }
            public IServiceProvider ServiceProvider { get; set; }
        }

        public object FromPostModel(PostModelMappingContext ctx)
        {
            // The visible fields are worked out against the entity as it stands before the post,
            // and the entity is changed in place; the same object is returned.
            _editorMapper.FromPostModel(new TalbezoEditorMapper.PostModelMappingContext
            {
                EditorFields = _editorMapper.GetVisibleFields(ctx.Collection, ctx.Entity, ctx.EditorMode, ctx.ServiceProvider),
                CollectionSourceAlias = ctx.CollectionSource.Alias,
                CollectionAlias = ctx.Collection.Alias,
                EntityId = ctx.PostModel.Id,
                PostModel = ctx.PostModel,
                Entity = ctx.Entity,
                EditorMode = ctx.EditorMode,
                ServiceProvider = ctx.ServiceProvider,
            });

            return ctx.Entity;
        }

        private static string GetName(TalbezoCollectionConfig collection, object entity)
        {
            // A name property, when set, wins even if its value is null. Otherwise the name format
            // is used, and entity.ToString() is used when there is no format or the format gives
            // null.
            return collection.NameProperty != null
                ? entity.GetPropertyValue(collection.NameProperty)?.ToString()
                : collection.NameFormat?.Invoke(entity) ?? entity.ToString();
        }
    }
}
