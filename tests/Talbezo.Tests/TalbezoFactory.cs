using System;
using System.IO;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

// The hosts share the example's content root, where each start writes the lang file.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Talbezo.Tests;

/// <summary>The example site, on a SQLite file of its own.</summary>
public class TalbezoFactory : WebApplicationFactory<Program>
{
    /// <summary>
    /// The Guid gives each factory its own database file, so hosts never share data.
    /// </summary>
    public string DatabasePath { get; } = Path.Combine(Path.GetTempPath(), $"talbezo-{Guid.NewGuid():N}.db");

    public string UserGroups { get; init; } = "admin";

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // Without pooling, no pooled connection keeps the file open when Dispose deletes it.
        builder.UseSetting("ConnectionStrings:umbracoDbDSN", $"Data Source={DatabasePath};Pooling=False");
        builder.UseSetting("StandIn:UserGroups", UserGroups);
    }

    protected override void Dispose(bool disposing)
    {
        // The host is disposed first, so its connections are closed before the file is deleted.
        base.Dispose(disposing);
        File.Delete(DatabasePath);
    }
}
