// Stand-in for Umbraco.Cms.Web.BackOffice (Umbraco 13, not served here): the base of back-office API controllers.
// Umbraco's back-office sign-in is not rebuilt: the stand-in host always has a signed-in user.
using Microsoft.AspNetCore.Mvc;

namespace Umbraco.Cms.Web.BackOffice.Controllers;

public abstract class UmbracoAuthorizedJsonController : ControllerBase
{
}
