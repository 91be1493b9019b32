/*
 * The outcome of a save: a success flag, the entity, and the save's event messages.
 */
using Umbraco.Cms.Core.Events;

namespace Talbezo.Models;

public class TalbezoSaveResult
{
    public bool Success { get; set; }

    /// <summary>The entity as saved.</summary>
    public object Model { get; set; }

    public EventMessages EventMessages { get; set; }
}
