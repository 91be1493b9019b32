using Talbezo.Configuration;
using Umbraco.Cms.Core.Notifications;

namespace Talbezo.Events;

/// <summary>Published when Umbraco starts, with the site's Talbezo configuration.</summary>
public class TalbezoStartingNotification : INotification
{
    public TalbezoStartingNotification(TalbezoConfig config) => Config = config;

    public TalbezoConfig Config { get; }
}
