// Stand-in for Umbraco's back-office sign-in (Umbraco.Cms.Web.BackOffice, not rebuilt): a user is always signed in.
// Its user groups come from the setting StandIn:UserGroups (group aliases, comma separated; "admin" by default).
using System;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Configuration.Models;
using Umbraco.Cms.Core.Models.Membership;
using Umbraco.Cms.Core.Security;

namespace Umbraco.Cms.StandIn;

public class BackOfficeSecurityStandIn : IBackOfficeSecurityAccessor, IBackOfficeSecurity
{
    public BackOfficeSecurityStandIn(IConfiguration configuration)
    {
        var user = new User(new GlobalSettings(), "Administrator", "admin@example.com", "admin", "stand-in: no password") { Id = Constants.Security.SuperUserId };
        foreach (var alias in (configuration["StandIn:UserGroups"] ?? "admin").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            user.AddGroup(new ReadOnlyUserGroup(0, alias, null, null, null, alias, new[] { "content", "media", "settings" }, Array.Empty<string>()));
        }

        CurrentUser = user;
    }

    public IBackOfficeSecurity BackOfficeSecurity => this;

    public IUser CurrentUser { get; }

    public Attempt<int> GetUserId() => Attempt.Succeed(CurrentUser.Id);

    public bool IsAuthenticated() => true;

    public bool UserHasSectionAccess(string section, IUser user) => user.Groups.Any(x => x.AllowedSections.Contains(section));
}
