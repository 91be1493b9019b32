/*
 * When Umbraco sends its application-starting notification, this publishes a
 * TalbezoStartingNotification carrying the TalbezoConfig from dependency injection, so that
 * notification's handlers receive the whole configuration at startup.
 */
using Talbezo.Configuration;
using Talbezo.Events;
using Umbraco.Cms.Core.Events;
using Umbraco.Cms.Core.Notifications;

namespace Talbezo.Web.Events.Handlers;

public class PublishTalbezoStarting : INotificationHandler<UmbracoApplicationStartingNotification>
{
    private readonly TalbezoConfig _config;
    private readonly IEventAggregator _eventAggregator;

    public PublishTalbezoStarting(TalbezoConfig config, IEventAggregator eventAggregator)
    {
        _config = config;
        _eventAggregator = eventAggregator;
    }

    public void Handle(UmbracoApplicationStartingNotification notification)
    {
        _eventAggregator.Publish(new TalbezoStartingNotification(_config));
    }
}
