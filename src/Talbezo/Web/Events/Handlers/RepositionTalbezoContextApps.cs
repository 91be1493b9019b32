/*
 * Reorders content apps whose view model is TalbezoContextAppViewModel before content, media or
 * member editor models are sent to the back office. Each of the three handlers passes its model's
 * app sequence through the same reordering and assigns the result back. Other apps keep their
 * relative order. Talbezo apps are then placed one by one, in their original order, before or
 * after a target alias, or at the end.
 */
using System.Collections.Generic;
using System.Linq;
using Talbezo.Configuration;
using Talbezo.Web.Models;
using Umbraco.Cms.Core.Events;
using Umbraco.Cms.Core.Models.ContentEditing;
using Umbraco.Cms.Core.Notifications;

namespace Talbezo.Web.Events.Handlers
{
    public class RepositionTalbezoContextApps :
            INotificationHandler<SendingContentNotification>,
            INotificationHandler<SendingMediaNotification>,
            INotificationHandler<SendingMemberNotification>
    {
        public void Handle(SendingContentNotification notification)
        {
            notification.Content.ContentApps = DoRepositionTalbezoContextApps(notification.Content.ContentApps);
        }

        public void Handle(SendingMediaNotification notification)
        {
            notification.Media.ContentApps = DoRepositionTalbezoContextApps(notification.Media.ContentApps);
        }

        public void Handle(SendingMemberNotification notification)
        {
            notification.Member.ContentApps = DoRepositionTalbezoContextApps(notification.Member.ContentApps);
        }

        private bool ContainsTalbezoContextApp(IEnumerable<ContentApp> contentApps)
        {
            return contentApps.Any(x => x.ViewModel is TalbezoContextAppViewModel);
        }

        private IEnumerable<ContentApp> DoRepositionTalbezoContextApps(IEnumerable<ContentApp> contentApps)
        {
            // With no Talbezo app present, the original sequence is returned unchanged and no list
            // is built.
            if (!ContainsTalbezoContextApp(contentApps))
            {
                return contentApps;
            }

            // The working list starts with only the non-Talbezo apps. Talbezo apps inserted
            // earlier become part of it, so a later one can target an earlier one's alias.
            List<ContentApp> contentAppsList = contentApps.Where(x => !(x.ViewModel is TalbezoContextAppViewModel)).ToList();
            
            contentApps.Where(x => x.ViewModel is TalbezoContextAppViewModel).ToList().ForEach((ContentApp app) =>
            {
                var vm = app.ViewModel as TalbezoContextAppViewModel;
                var repositioned = false;

                if (vm.RelativePosition != null)
                {
                    // Only the first app whose alias matches the target is used.
                    var relativeAppIndex = contentAppsList.FindIndex(x => x.Alias == vm.RelativePosition.Target);

                    if (relativeAppIndex != -1)
                    {
                        // Type is compared with the enum member's name as a string. Any other
                        // value, including null, is handled as "after".
                        if (vm.RelativePosition.Type == TalbezoRelativePositionType.Before.ToString())
                        {
                            contentAppsList.Insert(relativeAppIndex, app);
                            repositioned = true;
                        }
                        else
                        {
                            // When the target is last, this branch is skipped and the app is
                            // appended instead, which still puts it right after the target.
                            // Example: [a, b] with target b gives index 1, which is not below
                            // Count - 1 = 1, so the result is [a, b, app].
                            if (relativeAppIndex < (contentAppsList.Count - 1))
                            {
                                contentAppsList.Insert(relativeAppIndex + 1, app);
                                repositioned = true;
                            }
                        }
                    }
                }

                // Apps with no RelativePosition, or whose target alias is not found, end up at the
                // end in encounter order.
                if (!repositioned)
                {
                    contentAppsList.Add(app);
                }
            });

            return contentAppsList;
        }
    }
}
