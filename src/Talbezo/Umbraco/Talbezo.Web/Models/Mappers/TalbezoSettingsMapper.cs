/*
 * Turns a settings configuration into an edit model and applies a posted edit model back onto a
 * settings entity, in both directions delegating the field work to TalbezoEditorMapper. On the way
 * out the whole settings config is passed as the fieldsets container. On the way in, only fields
 * from fieldsets whose visibility expression passes for the current entity, editor mode and user
 * groups are handed to the editor mapper. The same entity object given in the post context is
 * returned.
 */
using Talbezo.Configuration;
using Talbezo.Configuration.Editors;
using Talbezo.Extensions;
using System;
using System.Linq;

namespace Talbezo.Web.Models.Mappers
{
    public class TalbezoSettingsMapper
    {
        private readonly TalbezoEditorMapper _editorMapper;

        public TalbezoSettingsMapper(TalbezoEditorMapper editorMapper)
        {
            _editorMapper = editorMapper;
        }

        /// <summary>
        /// Inputs for building the edit model; Settings supplies the fieldsets and Entity supplies
        /// the values.
        /// </summary>
        public class EditModelMappingContext
        {
            public TalbezoSettingsConfig Settings { get; set; }
            public TalbezoEditorMode EditorMode { get; set; }
            public object Entity { get; set; }
            public IServiceProvider ServiceProvider { get; set; }
        }

        public TalbezoSettingsEditModel ToEditModel(EditModelMappingContext ctx)
        {
            return new TalbezoSettingsEditModel
            {
                Fieldsets = _editorMapper.ToEditModel(new TalbezoEditorMapper.EditModelMappingContext
                {
                    FieldsetsContainer = ctx.Settings,
                    ContainerAlias = "Action",
                    Entity = ctx.Entity,
                    EditorMode = ctx.EditorMode,
                    ServiceProvider = ctx.ServiceProvider,
                }),
            };
        }

        /// <summary>
        /// Inputs for applying a post; ServiceProvider must not be null, as FromPostModel reads
        /// user groups from it.
        /// </summary>
        public class PostModelMappingContext
        {
            public TalbezoSettingsConfig Settings { get; set; }
            public TalbezoSettingsPostModel PostModel { get; set; }
            public object Entity { get; set; }
            public TalbezoEditorMode EditorMode { get; set; }
            public IServiceProvider ServiceProvider { get; set; }
        }

        public object FromPostModel(PostModelMappingContext ctx)
        {
            // Gathers what the fieldset visibility expressions are evaluated against, including
            // the current user's groups.
            var fieldsetVisibilityContext = new TalbezoEditorFieldsetVisibilityContext
            {
                Source = ctx.Entity,
                EditorMode = ctx.EditorMode,
                UserGroups = ctx.ServiceProvider.GetCurrentUserGroups(),
                ServiceProvider = ctx.ServiceProvider
            };
            // Fields in fieldsets hidden for this entity, mode or user are left out, so posted
            // values for them are never passed on.
            var editorFields = ctx.Settings.Fieldsets
                .Where(x => x.VisibilityExpression.Invoke(fieldsetVisibilityContext))
                .SelectMany(x => x.Fields)
                .ToArray();

            _editorMapper.FromPostModel(new TalbezoEditorMapper.PostModelMappingContext
            {
                EditorFields = editorFields,
                PostModel = ctx.PostModel,
                Entity = ctx.Entity,
                EditorMode = ctx.EditorMode,
                ServiceProvider = ctx.ServiceProvider,
            });

            // Returns the entity instance from the context rather than a new object.
            return ctx.Entity;
        }
    }
}
