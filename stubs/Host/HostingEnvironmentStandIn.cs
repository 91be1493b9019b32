// Stand-in for Umbraco.Cms.Web.Common's AspNetCoreHostingEnvironment (Umbraco 13, not served here):
// Umbraco's IHostingEnvironment over ASP.NET Core's.
using System;
using System.IO;
using Microsoft.AspNetCore.Hosting;
using IHostingEnvironment = Umbraco.Cms.Core.Hosting.IHostingEnvironment;
using Umbraco.Extensions;

namespace Umbraco.Cms.StandIn;

public class HostingEnvironmentStandIn : IHostingEnvironment
{
    private readonly IWebHostEnvironment _webHostEnvironment;

    public HostingEnvironmentStandIn(IWebHostEnvironment webHostEnvironment) => _webHostEnvironment = webHostEnvironment;

    public string SiteName => _webHostEnvironment.ApplicationName;

    public string ApplicationId => (SiteName + ApplicationPhysicalPath).GenerateHash();

    public string ApplicationPhysicalPath => _webHostEnvironment.ContentRootPath;

    public string LocalTempPath => Path.Combine(ApplicationPhysicalPath, "umbraco", "Data", "TEMP");

    public string ApplicationVirtualPath => "/";

    /// <summary>
    /// Debug mode follows the ASP.NET Core environment name here, whereas Umbraco's hosting
    /// environment reads it from its Umbraco:CMS:Hosting:Debug setting.
    /// </summary>
    public bool IsDebugMode => _webHostEnvironment.EnvironmentName == "Development";

    public bool IsHosted => true;

    public Uri ApplicationMainUrl { get; private set; }

    public string MapPathContentRoot(string path) => Path.Combine(ApplicationPhysicalPath, (path ?? string.Empty).TrimStart('~', '/'));

    public string MapPathWebRoot(string path) => Path.Combine(_webHostEnvironment.WebRootPath ?? Path.Combine(ApplicationPhysicalPath, "wwwroot"), (path ?? string.Empty).TrimStart('~', '/'));

    public string ToAbsolute(string virtualPath) => "/" + virtualPath.TrimStart('~', '/');

    public void EnsureApplicationMainUrl(Uri currentApplicationUrl) => ApplicationMainUrl ??= currentApplicationUrl;
}
