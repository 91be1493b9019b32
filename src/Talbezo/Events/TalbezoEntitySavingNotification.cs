using Talbezo.Configuration;
using Umbraco.Cms.Core.Events;
using Umbraco.Cms.Core.Notifications;

namespace Talbezo.Events;

/// <summary>Published before an entity is saved; a handler may cancel the save with a message.</summary>
public class TalbezoEntitySavingNotification : CancelableObjectNotification<object>
{
    public TalbezoEntitySavingNotification(TalbezoCollectionConfig collection, object entity, EventMessages messages)
        : base(entity, messages) => Collection = collection;

    public TalbezoCollectionConfig Collection { get; }

    public object Entity => Target;
}
