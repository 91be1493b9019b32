/*
 * Maps an editor's fieldsets to display models and writes posted values back onto an entity. Both
 * directions use the same visibility rule: a fieldset is shown or written only when its visibility
 * expression holds for the entity, the editor mode and the current user's groups. Converting each
 * field to and from Umbraco property models is left to UmbracoPropertyMapper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talbezo.Configuration;
using Talbezo.Configuration.Editors;
using Talbezo.Extensions;

namespace Talbezo.Web.Models.Mappers
{
    public class TalbezoEditorMapper
    {
        private readonly UmbracoPropertyMapper _propertyMapper;

        public TalbezoEditorMapper(UmbracoPropertyMapper propertyMapper)
        {
            _propertyMapper = propertyMapper;
        }

        public class EditModelMappingContext
        {
            public ITalbezoFieldsetsContainerConfig FieldsetsContainer { get; set; }
            public string ContainerAlias { get; set; }
            public object Entity { get; set; }
            public TalbezoEditorMode EditorMode { get; set; }
            public IServiceProvider ServiceProvider { get; set; }
        }

        public IEnumerable<TalbezoEditorFieldsetDisplayModel> ToEditModel(EditModelMappingContext ctx)
        {
            // The id counter runs across all fieldsets, so properties are numbered 1 to n in order
            // through the whole editor: fieldsets of two and three fields give 1, 2 and then 3, 4,
            // 5. With no entity, each value passed is null.
            var id = 0;
            return VisibleFieldsets(ctx.FieldsetsContainer, ctx.Entity, ctx.EditorMode, ctx.ServiceProvider)
                .Select(fieldset => new TalbezoEditorFieldsetDisplayModel
                {
                    Name = fieldset.Name,
                    Properties = fieldset.Fields.Select(field => _propertyMapper.ToContentPropertyDisplayModel(
                        field.DataType,
                        ++id,
                        field.Property.Name,
                        field.Label,
                        field.Description,
                        ctx.Entity?.GetPropertyValue(field.Property),
                        field.IsRequired,
                        field.ValidationRegex,
                        field.HideLabel,
                        field.IsReadOnly)).ToList(),
                })
                .ToList();
        }

        public class PostModelMappingContext
        {
            public TalbezoEditorFieldConfig[] EditorFields { get; set; }
            public string CollectionSourceAlias { get; set; }
            public string CollectionAlias { get; set; }
            public object EntityId { get; set; }
            public TalbezoSettingsPostModel PostModel { get; set; }
            public object Entity { get; set; }
            public TalbezoEditorMode EditorMode { get; set; }
            public IServiceProvider ServiceProvider { get; set; }
        }

        /// <summary>Sets the entity's properties from the posted values of the editor's writable fields.</summary>
        public void FromPostModel(PostModelMappingContext ctx)
        {
            // Read-only fields are skipped, and so are fields with no posted property of the same
            // alias, so their current values stay.
            foreach (var field in ctx.EditorFields.Where(x => !x.IsReadOnly))
            {
                var posted = ctx.PostModel.Properties.FirstOrDefault(x => x.Alias == field.Property.Name);
                if (posted == null)
                {
                    continue;
                }

                var mapping = _propertyMapper.FromContentPropertyBasicModel(field.DataType, posted, ctx.CollectionSourceAlias, ctx.CollectionAlias, ctx.EntityId, ctx.PostModel.UploadedFiles);
                // The property mapper can still mark the mapping read-only, and then the entity is
                // left alone. Otherwise GetValue gets the current value, and its result is
                // converted and set.
                if (!mapping.IsReadOnly)
                {
                    ctx.Entity.SetPropertyValue(field.Property, mapping.GetValue(ctx.Entity.GetPropertyValue(field.Property)));
                }
            }
        }

        /// <summary>The fields of the fieldsets that the user sees for the entity.</summary>
        public TalbezoEditorFieldConfig[] GetVisibleFields(ITalbezoFieldsetsContainerConfig container, object entity, TalbezoEditorMode editorMode, IServiceProvider serviceProvider)
        {
            // Uses the same visibility as ToEditModel, so a post writes only the fields of
            // fieldsets the user could see.
            return VisibleFieldsets(container, entity, editorMode, serviceProvider).SelectMany(x => x.Fields).ToArray();
        }

        private static IEnumerable<TalbezoEditorFieldsetConfig> VisibleFieldsets(ITalbezoFieldsetsContainerConfig container, object entity, TalbezoEditorMode editorMode, IServiceProvider serviceProvider)
        {
            var visibilityCtx = new TalbezoEditorFieldsetVisibilityContext
            {
                Source = entity,
                EditorMode = editorMode,
                UserGroups = serviceProvider.GetCurrentUserGroups(),
                ServiceProvider = serviceProvider,
            };
            // One visibility context is shared by all fieldsets. The Where is deferred, so the
            // expressions run when the result is enumerated.
            return container.Fieldsets.Where(x => x.VisibilityExpression.Invoke(visibilityCtx));
        }
    }
}
