using System;
using System.Collections.Generic;
using Talbezo.Configuration.Editors;
using Talbezo.Models;
using Umbraco.Cms.Core.Models.Membership;

namespace Talbezo.Configuration.Actions;

public interface ITalbezoActionBase
{
    string Alias { get; }

    string Name { get; }

    string Icon { get; }

    bool ConfirmAction { get; }

    Type ResultType { get; }
}

/// <summary>An action that the site writes; it is created through the service provider for each run.</summary>
public interface ITalbezoAction
{
    TalbezoActionResult Execute(string collectionAlias, object[] entityIds, object settings);
}

public class TalbezoActionConfig : TalbezoItemConfig, ITalbezoActionBase
{
    public string Name { get; set; }

    public string Icon { get; set; }

    public bool ConfirmAction { get; set; }

    public int Ordinal { get; set; }

    /// <summary>The site's <see cref="ITalbezoAction"/> class.</summary>
    public Type ActionType { get; set; }

    public Type ResultType { get; set; } = typeof(TalbezoActionResult);

    public Func<TalbezoActionVisibilityContext, bool> VisibilityExpression { get; set; } = _ => true;

    /// <summary>The settings the user fills in before the action runs, if any.</summary>
    public TalbezoSettingsConfig Settings { get; set; }
}

public enum TalbezoActionType
{
    Collection,
    Entity,
}

public class TalbezoActionVisibilityContext : TalbezoContextBase
{
    public TalbezoActionVisibilityContext(TalbezoActionType actionType, IEnumerable<IReadOnlyUserGroup> userGroups, IServiceProvider serviceProvider)
    {
        ActionType = actionType;
        UserGroups = userGroups;
        ServiceProvider = serviceProvider;
    }

    public TalbezoActionType ActionType { get; }
}
