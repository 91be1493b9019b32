// Stand-in for Umbraco.Cms.Web.Common (Umbraco 13, not served here): PluginControllerAttribute.
// A plugin controller is routed in its area: /umbraco/backoffice/{area}/{controller}/{action}.
using System;
using Microsoft.AspNetCore.Mvc;

namespace Umbraco.Cms.Web.Common.Attributes;

[AttributeUsage(AttributeTargets.Class)]
public class PluginControllerAttribute : AreaAttribute
{
    public PluginControllerAttribute(string areaName)
        : base(areaName) => AreaName = areaName;

    public string AreaName { get; }
}
