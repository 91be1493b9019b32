using Talbezo.Configuration.Actions;
using Talbezo.Configuration.MenuItems;
using Umbraco.Cms.Core.Models.Trees;
using Umbraco.Extensions;

namespace Talbezo.Web.Models.Mappers
{
    internal static class TalbezoMenuItemMapper
    {
        /// <summary>
        /// Convers a <see cref="TalbezoMenuItem"/> to an Umbraco <see cref="MenuItem"/>.
        /// </summary>
        /// <param name="konstrutkMenuItem"></param>
        /// <returns></returns>
        public static MenuItem ToUmbracoMenuItem(TalbezoMenuItem konstrutkMenuItem)
        {
            MenuItem newItem = new MenuItem(konstrutkMenuItem.Alias, konstrutkMenuItem.Name)
            {
                Icon = konstrutkMenuItem.Icon.TrimStart("icon-"),
                SeparatorBefore = konstrutkMenuItem.SeparatorBefore,
            };

            foreach (var kvp in konstrutkMenuItem.AdditionalData)
            {
                newItem.AdditionalData.Add(kvp.Key, kvp.Value);
            }

            if (konstrutkMenuItem.Action != null)
            {
                if (konstrutkMenuItem.Action is TalbezoMenuItemRouteAction routeAction)
                {
                    newItem.NavigateToRoute(routeAction.Route);
                }
                else if (konstrutkMenuItem.Action is TalbezoMenuItemJavacriptAction jsAction)
                {
                    newItem.ExecuteJsMethod(jsAction.JsMethod);
                }
                else if (konstrutkMenuItem.Action is TalbezoMenutItemDialogViewAction viewDialogAction)
                {
                    newItem.LaunchDialogView(viewDialogAction.View, viewDialogAction.Title);
                    newItem.OpensDialog = true;
                }
                else if (konstrutkMenuItem.Action is TalbezoMenutItemDialogUrlAction urlDialogAction)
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
        /// <para>Instead, an action is configured here to be executed with <see cref="Talbezo.Backoffice.KonstrutkMenuActionService"/>, so that it can run through the common conveyer process.</para>
        /// </summary>
        /// <param name="konstrutkAction"></param>
        /// <param name="entityId">The ID of the current entity that the action is being executed for. Will be null for collection actions.</param>
        /// <returns></returns>
        public static MenuItem ToUmbracoMenuItem(this ITalbezoActionBase konstrutkAction, TalbezoActionType actionType, bool actionHasSettings, string collectionAlias, object entityId = null)
        {
            MenuItem newItem = new MenuItem(konstrutkAction.Alias, konstrutkAction.Name)
            {
                Icon = konstrutkAction.Icon.TrimStart("icon-"),
                AdditionalData =
                {
                    { "actionType", actionType.ToString() },

                    { "actionAlias", konstrutkAction.Alias },
                    { "actionName", konstrutkAction.Name },
                    { "actionResultType", konstrutkAction.ResultType.Name },
                    { "actionConfirmAction", konstrutkAction.ConfirmAction },
                    { "actionHasSettings", actionHasSettings },
                    { "collectionAlias", collectionAlias },
                    { "entityId", entityId },
                },
            };
            newItem.ExecuteJsMethod("talbezoMenuActionService.executeMenuAction");

            return newItem;
        }
    }
}
