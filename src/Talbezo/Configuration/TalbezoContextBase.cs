using System;
using System.Collections.Generic;
using Umbraco.Cms.Core.Models.Membership;

namespace Talbezo.Configuration;

/// <summary>What every visibility, permission and filter expression is given: the current user's groups and the services.</summary>
public abstract class TalbezoContextBase
{
    public IEnumerable<IReadOnlyUserGroup> UserGroups { get; set; }

    public IServiceProvider ServiceProvider { get; set; }
}
