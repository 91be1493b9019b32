using Talbezo.Configuration.Actions;
using Talbezo.Configuration.MenuItems;
using Umbraco.Cms.Core.Models.Trees;
using Umbraco.Extensions;

namespace Talbezo.Web.Models.Mappers
{
    internal static class TalbezoMenuItemMapper
    {
        /// <summary>
        /// Converts a <see cref="TalbezoMenuItem"/> to an Umbraco <see cref="MenuItem"/>.
        /// </summary>
        /// <param name="talbezoMenuItem"></param>
        /// <returns></returns>
        public static MenuItem ToUmbracoMenuItem(TalbezoMenuItem talbezoMenuItem)
        {
            MenuItem newItem = new MenuItem(talbezoMenuItem.Alias, talbezoMenuItem.Name)
            {
                Icon = talbezoMenuItem.Icon.TrimStart("icon-"),
                SeparatorBefore = talbezoMenuItem.SeparatorBefore,
            };

            // Entries are copied before any action is applied, so keys set by the action calls
            // below come after them. Add throws if a key is already present.
            foreach (var kvp in talbezoMenuItem.AdditionalData)
            {
                newItem.AdditionalData.Add(kvp.Key, kvp.Value);
            }

            // A null action leaves the item with no behaviour attached. An action type not matched
            // below is ignored the same way.
            if (talbezoMenuItem.Action != null)
            {
                if (talbezoMenuItem.Action is TalbezoMenuItemRouteAction routeAction)
                {
                    newItem.NavigateToRoute(routeAction.Route);
                }
                else if (talbezoMenuItem.Action is TalbezoMenuItemJavacriptAction jsAction)
                {
                    newItem.ExecuteJsMethod(jsAction.JsMethod);
                }
                else if (talbezoMenuItem.Action is TalbezoMenutItemDialogViewAction viewDialogAction)
                {
                    newItem.LaunchDialogView(viewDialogAction.View, viewDialogAction.Title);
                    newItem.OpensDialog = true;
                }
                else if (talbezoMenuItem.Action is TalbezoMenutItemDialogUrlAction urlDialogAction)
                {
                    newItem.LaunchDialogUrl(urlDialogAction.Url, urlDialogAction.Title);
                    newItem.OpensDialog = true;
                }
            }

            return newItem;
        }

        /// <summary>
        /// <para>Converts a <see cref="ITalbezoActionBase"/> to a <see cref="MenuItem"/>.</para>
        /// <para>There's no one-to-one mapping here, as <see cref="ITalbezoActionBase"/> might not necessarily be an Umbraco dialog etc.</para>
        /// <para>Instead, an action is configured here to be executed with the back office's <c>talbezoMenuActionService</c>, so that it can run through the common conveyer process.</para>
        /// </summary>
        /// <param name="talbezoAction"></param>
        /// <param name="entityId">The ID of the current entity that the action is being executed for. Will be null for collection actions.</param>
        /// <returns></returns>
        public static MenuItem ToUmbracoMenuItem(this ITalbezoActionBase talbezoAction, TalbezoActionType actionType, bool actionHasSettings, string collectionAlias, object entityId = null)
        {
            // The AdditionalData block uses a collection initializer, so it adds to the item's
            // existing dictionary rather than replacing it. The back-office handler receives these
            // values, with actionType as the enum name and entityId possibly null.
            MenuItem newItem = new MenuItem(talbezoAction.Alias, talbezoAction.Name)
            {
                Icon = talbezoAction.Icon.TrimStart("icon-"),
                AdditionalData =
                {
                    { "actionType", actionType.ToString() },

                    { "actionAlias", talbezoAction.Alias },
                    { "actionName", talbezoAction.Name },
                    { "actionResultType", talbezoAction.ResultType.Name },
                    { "actionConfirmAction", talbezoAction.ConfirmAction },
                    { "actionHasSettings", actionHasSettings },
                    { "collectionAlias", collectionAlias },
                    { "entityId", entityId },
                },
            };
            // Every action shares this one JS entry point. The alias and settings in
            // AdditionalData tell it which action to run.
            newItem.ExecuteJsMethod("talbezoMenuActionService.executeMenuAction");

            return newItem;
        }
    }
}
