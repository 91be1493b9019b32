/*
 * Serves backoffice JSON endpoints that turn aliases and ids from the request into lookups on one
 * shared configuration object, pass entity work to an entity service, and shape the results
 * through the mappers in a mapper context. Most actions first resolve a collection by alias from
 * the configuration and, when a mapper needs it, the collection's source from CollectionSourceMap,
 * throwing ApplicationException when either is missing. The write paths (save, delete, perform
 * action) evaluate the collection's permission or visibility expressions against the current
 * user's groups before calling the service, and save also applies a licensing rule. Every mapping
 * context receives the request's service provider, so mappers and builders resolve services from
 * the current request scope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talbezo.Configuration;
using Talbezo.Configuration.Actions;
using Talbezo.Configuration.Collections;
using Talbezo.Configuration.Editors;
using Talbezo.Models;
using Talbezo.Extensions;
using Talbezo.Licensing;
using Talbezo.Services;
using Talbezo.Web;
using Talbezo.Web.Models;
using Talbezo.Web.Models.Mappers;
using Talbezo.Web.WebApi.Binders;
using Talbezo.Web.WebApi.Validation;
using Microsoft.AspNetCore.Mvc;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Models.Membership;
using Umbraco.Cms.Core.Security;
using Umbraco.Cms.Web.BackOffice.Controllers;
using Umbraco.Cms.Web.BackOffice.Filters;
using Umbraco.Cms.Web.Common.ActionsResults;
using Umbraco.Cms.Web.Common.Attributes;
using Umbraco.Extensions;
using Talbezo.Helpers;
using System.IO;
using Microsoft.Extensions.Primitives;

namespace Talbezo.Web.Controllers.Api
{
    /// <summary>
    /// The area attribute groups these routes under the plugin name, and the base class is
    /// Umbraco's authorized JSON controller for the backoffice.
    /// </summary>
    [PluginController("Talbezo")]
    public class TalbezoApiController : UmbracoAuthorizedJsonController
    {
        /// <summary>
        /// Holds the alias-indexed sections, dashboards, context apps, collections and collection
        /// source map. Every lookup below is followed by a null-coalescing throw, so a null from an
        /// indexer becomes an ApplicationException that names the alias.
        /// </summary>
        private readonly TalbezoConfig _config;
        private readonly TalbezoEntityService _entityService;
        /// <summary>
        /// Gives access to the section, dashboard, collection, entity and settings mappers that
        /// turn configuration and entities into display, edit or bound models.
        /// </summary>
        private readonly TalbezoMapperContext _mapperContext;
        private readonly TalbezoEntityValidator _entityValidator;
        private readonly LicensingService _licensingService;
        private readonly IBackOfficeSecurityAccessor _backOfficeSecurityAccessor;
        /// <summary>
        /// Every registered tree helper. GetNodePath and GetEntityId pick the first one whose
        /// TreeAlias matches the requested alias, ignoring case.
        /// </summary>
        private readonly IEnumerable<ITalbezoTreeHelper> _treeHelpers;

        public TalbezoApiController(TalbezoConfig config, TalbezoEntityService entityService, TalbezoMapperContext mapperContext, TalbezoEntityValidator entityValidator, LicensingService licensingService, IBackOfficeSecurityAccessor backOfficeSecurityAccessor, IEnumerable<ITalbezoTreeHelper> treeHelpers)
        {
            _config = config;
            _entityService = entityService;
            _mapperContext = mapperContext;
            _entityValidator = entityValidator;
            _licensingService = licensingService;
            _backOfficeSecurityAccessor = backOfficeSecurityAccessor;
            _treeHelpers = treeHelpers;
        }

        /// <summary>
        /// Dummy to prevent actions and args from being stripped from controller binary
        /// </summary>
        public object Dummy() => null;

        /// <summary>
        /// Resolves the section by alias and returns its mapped display model. An unknown alias
        /// throws instead of returning a not-found result.
        /// </summary>
        [HttpGet]
        public ActionResult<TalbezoSectionDisplayModel> GetSectionByAlias(string sectionAlias)
        {
            var section = _config.Sections[sectionAlias] ?? throw new ApplicationException($"No section found with the alias `{sectionAlias}`");

            var model = _mapperContext.SectionMapper.ToDisplayModel(section);

            return Ok(model);
        }

        [HttpGet]
        public ActionResult<TalbezoDashboardDisplayModel> GetDashboardByAlias(string dashboardAlias)
        {
            var dashboard = _config.Dashboards[dashboardAlias] ?? throw new ApplicationException($"No dashboard found with the alias `{dashboardAlias}`");

            var model = _mapperContext.DashboardMapper.ToDisplayModel(dashboard);

            return Ok(model);
        }

        /// <summary>
        /// Orders the section's collections by Ordinal before filtering. For example, ordinals 3, 1
        /// and 2, with ordinal 2 hidden from the summary dashboard, return ordinals 1 and 3 in that
        /// order. IncludeListView is false, so the list view part is left out of each model.
        /// </summary>
        [HttpGet]
        public ActionResult<IEnumerable<TalbezoCollectionDisplayModel>> GetSectionDashboardCollections(string sectionAlias)
        {
            var sectionConfig = _config.Sections[sectionAlias] ?? throw new ApplicationException($"No section found with the alias `{sectionAlias}`");

            // The query is deferred, so the mapping runs when the result is enumerated during
            // serialization, not at this line.
            var model = sectionConfig
                .Collections
                .Values
                .OrderBy(x => x.Ordinal)
                .Where(x => x.IsVisibleOnSummaryDashboard)
                .Select(x => _mapperContext.CollectionMapper.ToDisplayModel(new TalbezoCollectionMapper.DisplayModelMappingContext
                {
                    CollectionSource = sectionConfig,
                    Collection = x,
                    IncludeListView = false,
                    ServiceProvider = HttpContext.RequestServices,
                }));

            return Ok(model);
        }

        /// <summary>
        /// Works the same way as the section dashboard lookup but applies no visibility filter, so
        /// every collection of the context app is returned in Ordinal order.
        /// </summary>
        [HttpGet]
        public ActionResult<IEnumerable<TalbezoCollectionDisplayModel>> GetContextAppCollections(string contextAppAlias)
        {
            var contextAppConfig = _config.ContextApps[contextAppAlias] ?? throw new ApplicationException($"No context app found with the alias `{contextAppAlias}`");

            var model = contextAppConfig
                .Collections
                .Values
                .OrderBy(x => x.Ordinal)
                .Select(x => _mapperContext.CollectionMapper.ToDisplayModel(new TalbezoCollectionMapper.DisplayModelMappingContext
                {
                    CollectionSource = contextAppConfig,
                    Collection = x,
                    IncludeListView = false,
                    ServiceProvider = HttpContext.RequestServices,
                }));

            return Ok(model);
        }

        /// <summary>
        /// Builds an anonymous tree of sections and their collections. Only collections whose
        /// ForeignKeyProperty is null are listed, which leaves out collections keyed to a parent
        /// entity.
        /// </summary>
        [HttpGet]
        public ActionResult<IEnumerable<object>> GetCollectionsLookup()
        {
            var sp = HttpContext.RequestServices;

            // DataViews falls back to an empty array when the builder is absent or resolves or
            // returns null. The request's service provider is captured once in sp and reused for
            // every collection.
            var model = _config.Sections.Values.Select((s) => new
            {
                Alias = s.Alias,
                Name = s.Name,
                Collections = s.Collections.Values.Where(x => x.ForeignKeyProperty == null).Select((c) => new
                {
                    Alias = c.Alias,
                    Name = c.NamePlural,
                    DataViews = c?.DataViewsBuilder?.Resolve(sp)?.GetDataViews() ?? Array.Empty<TalbezoDataViewSummary>(),
                }),
            });

            return Ok(model);
        }

        /// <summary>
        /// Of the collection endpoints here, only this one sets IncludeListView to true. The source
        /// is looked up by the same alias in CollectionSourceMap because the mapper needs both.
        /// </summary>
        [HttpGet]
        public ActionResult<TalbezoCollectionDisplayModel> GetCollectionByAlias(string collectionAlias)
        {
            var collectionConfig = _config.Collections[collectionAlias] ?? throw new ApplicationException($"No collection found with the alias `{collectionAlias}`");
            var collectionSourceConfig = _config.CollectionSourceMap[collectionAlias] ?? throw new ApplicationException($"No collection source found for the collection with the alias `{collectionAlias}`");

            var model = _mapperContext.CollectionMapper.ToDisplayModel(new TalbezoCollectionMapper.DisplayModelMappingContext
            {
                CollectionSource = collectionSourceConfig,
                Collection = collectionConfig,
                IncludeListView = true,
                ServiceProvider = HttpContext.RequestServices,
            });

            return Ok(model);
        }

        [HttpGet]
        public ActionResult<TalbezoEntityEditModel> GetEntityScaffold(string collectionAlias)
        {
            // Both lookups must succeed before scaffolding. No entity is loaded, and the mapper
            // builds a blank edit model in Create mode.
            var collectionConfig = _config.Collections[collectionAlias] ?? throw new ApplicationException($"No collection found with the alias `{collectionAlias}`");
            var collectionSourceConfig = _config.CollectionSourceMap[collectionAlias] ?? throw new ApplicationException($"No collection source found for the collection with the alias `{collectionAlias}`");

            var model = _mapperContext.EntityMapper.ToEditModel(new TalbezoEntityMapper.EditModelMappingContext
            {
                CollectionSource = collectionSourceConfig,
                Collection = collectionConfig,
                EditorMode = TalbezoEditorMode.Create, // Don't want to get the actual entity as it'll likely cause pointless database query, so would rather new this up here, and then apply editor mode changes as required
                ServiceProvider = HttpContext.RequestServices,
            });

            return Ok(model);
        }

        /// <summary>
        /// Loads the entity with the id string exactly as received, unlike SaveEntity, which
        /// converts the id first, and maps it in Update mode.
        /// </summary>
        [HttpGet]
        public ActionResult<TalbezoEntityEditModel> GetEntityById(string collectionAlias, string id)
        {
            var collectionConfig = _config.Collections[collectionAlias] ?? throw new ApplicationException($"No collection found with the alias `{collectionAlias}`");
            var collectionSourceConfig = _config.CollectionSourceMap[collectionAlias] ?? throw new ApplicationException($"No collection source found for the collection with the alias `{collectionAlias}`");

            var entity = _entityService.GetEntity(collectionConfig, id);

            var model = _mapperContext.EntityMapper.ToEditModel(new TalbezoEntityMapper.EditModelMappingContext
            {
                CollectionSource = collectionSourceConfig,
                Collection = collectionConfig,
                Entity = entity,
                EditorMode = TalbezoEditorMode.Update,
                ServiceProvider = HttpContext.RequestServices,
            });

            return Ok(model);
        }

        /// <summary>
        /// Paging values are echoed from the post model into the PagedResult, and only TotalItems
        /// comes from the service. Each item is mapped with RenderFieldViews on and the posted
        /// ParentTreeId passed through.
        /// </summary>
        [HttpPost]
        public ActionResult<PagedResult<TalbezoEntityDisplayModel>> FindEntities([FromBody]TalbezoFindEntitiesPostModel postModel)
        {
            var collectionConfig = _config.Collections[postModel.CollectionAlias] ?? throw new ApplicationException($"No collection found with the alias `{postModel.CollectionAlias}`");
            var collectionSourceConfig = _config.CollectionSourceMap[postModel.CollectionAlias] ?? throw new ApplicationException($"No collection source found for the collection with the alias `{postModel.CollectionAlias}`");

            // All query, filter, data view and ordering choices are handed to the service
            // unchanged in one call.
            var results = _entityService.FindEntities(collectionConfig, postModel.ParentId, postModel.PageNumber, postModel.PageSize, postModel.Query, postModel.Filters, postModel.DataViewAlias, postModel.OrderBy, postModel.OrderDirection);

            var model = new PagedResult<TalbezoEntityDisplayModel>(results.TotalItems, postModel.PageNumber, postModel.PageSize)
            {
                Items = results.Items?.Select(x => _mapperContext.EntityMapper.ToDisplayModel(new TalbezoEntityMapper.DisplayModelMappingContext
                {
                    CollectionSource = collectionSourceConfig,
                    Collection = collectionConfig,
                    Entity = x,
                    RenderFieldViews = true,
                    ParentTreeId = postModel.ParentTreeId,
                    ServiceProvider = HttpContext.RequestServices,
                })),
            };

            return Ok(model);
        }

        /// <summary>
        /// Takes a comma-separated id list. Empty entries are dropped, so "4,,7," yields the ids
        /// "4" and "7". The order and count of the results follow whatever the service returns.
        /// </summary>
        [HttpGet]
        public ActionResult<IEnumerable<TalbezoEntityDisplayModel>> GetEntitiesByIds(string collectionAlias, string ids)
        {
            var collectionConfig = _config.Collections[collectionAlias] ?? throw new ApplicationException($"No collection found with the alias `{collectionAlias}`");
            var collectionSourceConfig = _config.CollectionSourceMap[collectionAlias] ?? throw new ApplicationException($"No collection source found for the collection with the alias `{collectionAlias}`");

            var results = _entityService
                .GetEntitiesByIds(collectionConfig, ids.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                .Select(x => _mapperContext.EntityMapper.ToDisplayModel(new TalbezoEntityMapper.DisplayModelMappingContext
                {
                    CollectionSource = collectionSourceConfig,
                    Collection = collectionConfig,
                    Entity = x,
                    ServiceProvider = HttpContext.RequestServices,
                }));

            return Ok(results);
        }

        /// <summary>
        /// The model is bound by the custom entity binder from the request part named contentItem.
        /// The cleanup filter deals with uploaded files around the action.
        /// </summary>
        [HttpPost]
        [FileUploadCleanupFilter(textForDisallowed: true)]
        public ActionResult<TalbezoEntityEditModel> SaveEntity([ModelBinder(typeof(TalbezoEntityBinder<TalbezoEntityPostModel>), Name = "contentItem")] TalbezoEntityPostModel postModel)
        {
            var collectionConfig = _config.Collections[postModel.CollectionAlias] ?? throw new ApplicationException($"No collection found with the alias `{postModel.CollectionAlias}`");
            var collectionSourceConfig = _config.CollectionSourceMap[postModel.CollectionAlias] ?? throw new ApplicationException($"No collection source found for the collection with the alias `{postModel.CollectionAlias}`");

            // Valid license check
            var permissionCtx = new TalbezoCollectionPermissionContext
            {
                UserGroups = HttpContext.RequestServices.GetCurrentUserGroups(),
                ServiceProvider = HttpContext.RequestServices,
            };
            // The licensing rule only applies when IsLicensed is false. It picks the
            // lowest-ordinal collection in which the user may create, delete or update.
            if (!_licensingService.IsLicensed())
            {
                // No valid licenses so check the ordinal of the collection vs the collections it's permissioned for
                var firstAllowedByPermissionCollection = _config
                    .Collections
                    .Values
                    .Where(x => x.CanCreateExpression.Invoke(permissionCtx) || x.CanDeleteExpression.Invoke(permissionCtx) || x.CanUpdateExpression.Invoke(permissionCtx))
                    .OrderBy(x => x.Ordinal)
                    .FirstOrDefault();
                // Example: collection A (ordinal 1, update allowed) and B (ordinal 2, create
                // allowed). Unlicensed, a save to B throws and a save to A goes on. If no
                // collection passes any permission, the result is null and nothing is thrown here.
                if (firstAllowedByPermissionCollection != null && firstAllowedByPermissionCollection.Alias != collectionConfig.Alias)
                {
                    throw new ApplicationException($"Unable to save entity as there is no valid license found for the current domain and this entity does not belong to the single allowed collection under an unlicensed install.");
                }
            }

            var idPropConfig = collectionConfig.IdProperty;

            // The posted id goes through AsPropertyType with the id property's config before it is
            // used to load the entity. ParentId is converted the same way with the foreign key
            // config, but only when present.
            postModel.Id = postModel.Id.AsPropertyType(idPropConfig);
            postModel.ParentId = postModel.ParentId?.AsPropertyType(collectionConfig.ForeignKeyProperty);

            var isCreate = postModel.Create;

            // Create starts from a new entity under the posted parent. Update loads the stored
            // entity, so the posted values are applied on top of its current state.
            var entity = !isCreate ?
                _entityService.GetEntity(collectionConfig, postModel.Id) :
                _entityService.NewEntity(collectionConfig, postModel.ParentId);

            // The permission checked depends on the mode: create needs CanCreate and update needs
            // CanUpdate. Failing it skips mapping and saving and reaches the
            // UnauthorizedAccessException in the else branch.
            if ((isCreate && collectionConfig.CanCreateExpression.Invoke(permissionCtx)) || (!isCreate && collectionConfig.CanUpdateExpression.Invoke(permissionCtx)))
            {
                // The mapper writes the posted values into the entity and returns it, and that
                // return value replaces the local reference.
                entity = _mapperContext.EntityMapper.FromPostModel(new TalbezoEntityMapper.PostModelMappingContext
                {
                    CollectionSource = collectionSourceConfig,
                    Collection = collectionConfig,
                    PostModel = postModel,
                    Entity = entity,
                    EditorMode = isCreate ? TalbezoEditorMode.Create : TalbezoEditorMode.Update,
                    ServiceProvider = HttpContext.RequestServices,
                });

                // Validation has to follow the mapping because it inspects the mapped entity. It
                // writes its errors into ModelState, which the next check reads.
                _entityValidator.Validate(collectionConfig, ModelState, postModel, entity, mode: isCreate ? TalbezoEditorMode.Create : TalbezoEditorMode.Update);

                // On invalid input, the edit model is rebuilt from the mapped but unsaved entity
                // so the user's edits come back, together with the errors dictionary, in a
                // ValidationErrorResult.
                if (!ModelState.IsValid)
                {
                    var result = _mapperContext.EntityMapper.ToEditModel(new TalbezoEntityMapper.EditModelMappingContext
                    {
                        CollectionSource = collectionSourceConfig,
                        Collection = collectionConfig,
                        Entity = entity,
                        EditorMode = isCreate ? TalbezoEditorMode.Create : TalbezoEditorMode.Update,
                        ServiceProvider = HttpContext.RequestServices
                    });

                    result.Errors = ModelState.ToErrorDictionary();

                    return new ValidationErrorResult(result);
                }

                // Chooses insert or update by mode. Its Success flag and Model decide whether the
                // request fails or continues with the saved entity.
                var saveResult = isCreate ?
                    _entityService.InsertEntity(collectionConfig, entity) :
                    _entityService.UpdateEntity(collectionConfig, entity);
                if (!saveResult.Success)
                {
                    var result = _mapperContext.EntityMapper.ToEditModel(new TalbezoEntityMapper.EditModelMappingContext
                    {
                        CollectionSource = collectionSourceConfig,
                        Collection = collectionConfig,
                        Entity = entity,
                        EditorMode = isCreate ? TalbezoEditorMode.Create : TalbezoEditorMode.Update,
                        ServiceProvider = HttpContext.RequestServices
                    });

                    // The error notification uses the first event message from the save when there
                    // is one, and otherwise a generic message that names the posted Name.
                    result.Notifications.Add(new(
                        header: $"Failed to save {collectionConfig.NameSingular}",
                        message: saveResult.EventMessages.GetAll().FirstOrDefault()?.Message ?? $"There was an error saving '{postModel.Name}'",
                        notificationType: Umbraco.Cms.Core.Models.ContentEditing.NotificationStyle.Error
                    ));

                    return BadRequest(result);
                }

                // From here on, the entity the service returned is used, so values set during the
                // save appear in the response.
                entity = saveResult.Model;
            }
            else
            {
                throw new UnauthorizedAccessException("Save not allowed");
            }

            // The response is always built in Update mode, even after a create, because the entity
            // now exists.
            var editResult = _mapperContext.EntityMapper.ToEditModel(new TalbezoEntityMapper.EditModelMappingContext
            {
                CollectionSource = collectionSourceConfig,
                Collection = collectionConfig,
                Entity = entity,
                EditorMode = TalbezoEditorMode.Update,
                ServiceProvider = HttpContext.RequestServices
            });
            // The success notification names the posted Name, not a value read back from the saved
            // entity.
            editResult.Notifications.Add(new(
                header: $"{collectionConfig.NameSingular} saved",
                message: $"{collectionConfig.NameSingular} '{postModel.Name}' successfully saved",
                notificationType: Umbraco.Cms.Core.Models.ContentEditing.NotificationStyle.Success
            ));

            return Ok(editResult);
        }

        /// <summary>
        /// Only the collection is resolved, since no mapper runs. The raw id string goes to the
        /// service after the CanDelete check, and the response is an empty 200.
        /// </summary>
        [HttpDelete]
        public ActionResult DeleteEntity(string collectionAlias, string id)
        {
            var collectionConfig = _config.Collections[collectionAlias] ?? throw new ApplicationException($"No collection found with the alias `{collectionAlias}`");

            var permissionCtx = new TalbezoCollectionPermissionContext
            {
                UserGroups = HttpContext.RequestServices.GetCurrentUserGroups(),
                ServiceProvider = HttpContext.RequestServices,
            };
            if (!collectionConfig.CanDeleteExpression.Invoke(permissionCtx))
            {
                throw new UnauthorizedAccessException("Delete not allowed");
            }

            _entityService.DeleteEntity(collectionConfig, id);

            return Ok();
        }

        /// <summary>
        /// Returns whatever count the service gives for the collection, wrapped in a 200.
        /// </summary>
        [HttpGet]
        public ActionResult<object> GetEntityCount(string collectionAlias)
        {
            var collectionConfig = _config.Collections[collectionAlias] ?? throw new ApplicationException($"No collection found with the alias `{collectionAlias}`");

            var result = _entityService.GetEntityCount(collectionConfig);

            return Ok(result);
        }

        /// <summary>
        /// The optional parentId defaults to null and is passed to the service unchanged along with
        /// the card alias.
        /// </summary>
        [HttpGet]
        public ActionResult<object> GetCardValue(string collectionAlias, string cardAlias, string parentId = null)
        {
            var collectionConfig = _config.Collections[collectionAlias] ?? throw new ApplicationException($"No collection found with the alias `{collectionAlias}`");

            var value = _entityService.GetCardValue(collectionConfig, cardAlias, parentId);

            return Ok(value);
        }

        /// <summary>
        /// Returns a 200 with a null model when settingsSourceType does not parse or the action
        /// alias is unknown. Enum.TryParse is case-sensitive here and also accepts numeric strings.
        /// </summary>
        [HttpGet]
        public ActionResult<object> GetSettingsScaffold(string collectionAlias, string settingsSourceType, string settingsSourceAlias)
        {
            var collectionConfig = _config.Collections[collectionAlias] ?? throw new ApplicationException($"No collection found with the alias `{collectionAlias}`");

            object model = null;
            if (Enum.TryParse<TalbezoActionType>(settingsSourceType, out var type))
            {
                var actionConfig = collectionConfig.Actions[settingsSourceAlias];
                if (actionConfig != null)
                {
                    // Visibility is checked with the parsed action type and the groups from the
                    // private helper. A hidden action throws instead of returning an empty
                    // scaffold.
                    var actionVisibilityCtx = new TalbezoActionVisibilityContext(type, GetCurrentUserGroups(), HttpContext.RequestServices);
                    if (!actionConfig.VisibilityExpression.Invoke(actionVisibilityCtx))
                    {
                        throw new UnauthorizedAccessException("Action not allowed");
                    }

                    var settingsConfig = actionConfig.Settings;
                    // The settings editor is scaffolded with no entity, in Create mode, from the
                    // action's settings config.
                    model = _mapperContext.SettingsMapper.ToEditModel(new TalbezoSettingsMapper.EditModelMappingContext
                    {
                        Settings = settingsConfig,
                        Entity = null,
                        EditorMode = TalbezoEditorMode.Create,
                        ServiceProvider = HttpContext.RequestServices,
                    });
                }
            }

            return Ok(model);
        }

        /// <summary>
        /// Resolves the collection and action, checks visibility for the posted ActionType, binds
        /// any settings, runs the action through the service and turns the result into a file, a
        /// payload, an empty 200 or a 400.
        /// </summary>
        [HttpPost]
        public ActionResult<bool> PerformAction([ModelBinder(typeof(TalbezoEntityBinder<TalbezoActionPostModel>), Name = "contentItem")] TalbezoActionPostModel model)
        {
            var collectionConfig = _config.Collections[model.CollectionAlias] ?? throw new ApplicationException($"No collection found with the alias `{model.CollectionAlias}`");
            var actionConfig = collectionConfig.Actions[model.ActionAlias] ?? throw new ApplicationException($"No action found with the alias `{model.ActionAlias}`");

            // The action type comes from the posted model, so visibility is judged for the type
            // the client claims.
            var actionVisibilityCtx = new TalbezoActionVisibilityContext(model.ActionType, GetCurrentUserGroups(), HttpContext.RequestServices);
            if (!actionConfig.VisibilityExpression.Invoke(actionVisibilityCtx))
            {
                throw new UnauthorizedAccessException("Action not allowed");
            }

            // Convert the model back to the action's settings type
            var settingsConfig = actionConfig.Settings;
            // A fresh instance of SettingsType is created with Activator.CreateInstance, which
            // needs a public parameterless constructor, and the posted values are mapped onto it.
            // Without settings config, null goes to the service.
            var settings = settingsConfig == null ? null : _mapperContext.SettingsMapper.FromPostModel(new TalbezoSettingsMapper.PostModelMappingContext
            {
                Settings = settingsConfig,
                PostModel = model,
                Entity = Activator.CreateInstance(settingsConfig.SettingsType),
                EditorMode = TalbezoEditorMode.Create,
                ServiceProvider = HttpContext.RequestServices,
            });

            // Actually perform the action, supplying the settings if they're defined
            var result = _entityService.PerformAction(collectionConfig, model.ActionAlias, model.Ids, settings);

            // Add headers to the response that instruct the client what badges to show in notifications
            if (!(result?.Notification?.Title).IsNullOrWhiteSpace())
            {
                // The headers are added before the success check, so a failed action that sets a
                // notification still sends its title and description with the 400.
                Response.Headers.Add("x-talbezo-notification-title", result.Notification.Title);
            }
            if (!(result?.Notification?.Description).IsNullOrWhiteSpace())
            {
                Response.Headers.Add("x-talbezo-notification-description", result.Notification.Description);
            }

            // Utilise the result from the entity service method to determine what to return
            if (result is null || !result.Success)
            {
                // A null result and an unsuccessful result both produce an empty 400.
                return BadRequest();
            }

            // If we got a file back, prepare it for release, else return any payload
            // Failing that just return an empty 200
            if (result is TalbezoFileActionResult fileResult)
            {
                // Return the open file stream
                if (fileResult.FileStream is not null)
                {
                    // For file results, an open stream wins over a path, and a path wins over
                    // bytes. The content type and download name come from the result in all three
                    // cases.
                    return File(fileResult.FileStream, fileResult.FileType, fileResult.FileName);
                }
                // If file is on disk, stream it to the client (rather than reading into memory)
                else if (fileResult.FilePath is not null)
                {
                    return File(fileResult.FilePath, fileResult.FileType, fileResult.FileName);
                }
                else
                {
                    return File(fileResult.FileBytes, fileResult.FileType, fileResult.FileName);
                }
            }
            else if (result.Payload is not null)
            {
                // Non-file results return their Payload when set, and otherwise fall through to an
                // empty 200.
                return Ok(result.Payload);
            }

            // No file or payload so just return a general 200 signifying all ok
            return Ok();
        }

        /// <summary>
        /// Finds the helper for the tree alias, ignoring case, and returns the path it computes for
        /// the id.
        /// </summary>
        [HttpGet]
        public ActionResult<string> GetNodePath(string treeAlias, string id)
        {
            var treeHelper = _treeHelpers.FirstOrDefault(x => x.TreeAlias.InvariantEquals(treeAlias));
            var path = treeHelper.GetPath(id);
            return Ok(path);
        }

        /// <summary>
        /// Uses the same helper lookup as GetNodePath and returns the entity id the helper maps
        /// from the tree node id.
        /// </summary>
        [HttpGet]
        public ActionResult GetEntityId(string treeAlias, string id)
        {
            var treeHelper = _treeHelpers.FirstOrDefault(x => x.TreeAlias.InvariantEquals(treeAlias));
            var entityId = treeHelper.GetEntityId(id);
            return Ok(entityId);
        }

        /// <summary>
        /// Reports the licenses, the licensed flag and a count of the collections in which the user
        /// may create, delete or update. This is the same predicate the unlicensed rule in
        /// SaveEntity uses.
        /// </summary>
        [HttpGet]
        public ActionResult<object> GetLicensingInfo()
        {
            var permissionCtx = new TalbezoCollectionPermissionContext
            {
                UserGroups = HttpContext.RequestServices.GetCurrentUserGroups(),
                ServiceProvider = HttpContext.RequestServices,
            };
            return Ok(new
            {
                Licenses = _licensingService.GetLicenses(),
                IsLicensed = _licensingService.IsLicensed(),
                CollectionCount = _config.Collections.Values.Count(x => x.CanCreateExpression.Invoke(permissionCtx) || x.CanDeleteExpression.Invoke(permissionCtx) || x.CanUpdateExpression.Invoke(permissionCtx)),
            });
        }

        /// <summary>
        /// Reads groups from the backoffice security accessor rather than the request-services
        /// extension used for permission contexts. A missing accessor, security object or user
        /// gives an empty sequence instead of null.
        /// </summary>
        private IEnumerable<IReadOnlyUserGroup> GetCurrentUserGroups()
        {
            var currentUser = _backOfficeSecurityAccessor?.BackOfficeSecurity?.CurrentUser;
            return currentUser != null ? currentUser.Groups : Enumerable.Empty<IReadOnlyUserGroup>();
        }
    }
}
