/*
 * Handles the starting notification by passing its configuration to the injected UmbracoUIHelper,
 * which creates the backoffice UI elements from that configuration.
 */
using Talbezo.Events;
using Talbezo.Web.Helpers;
using Umbraco.Cms.Core.Events;

namespace Talbezo.Web.Events.Handlers;

public class CreateUmbracoUIElements : INotificationHandler<TalbezoStartingNotification>
{
    private readonly UmbracoUIHelper _uiHelper;

    public CreateUmbracoUIElements(UmbracoUIHelper uiHelper)
    {
        _uiHelper = uiHelper;
    }

    public void Handle(TalbezoStartingNotification notification)
    {
        _uiHelper.CreateUIElements(notification.Config);
    }
}
