/*
 * Starts the example web app with Umbraco and Talbezo set up by SampleConfig.Configure, seeds the
 * sample tables, then serves requests.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Talbezo.Example;
using Talbezo.Extensions;
using Umbraco.Cms.StandIn;

var builder = WebApplication.CreateBuilder(args);

builder.AddUmbracoStandIn()
    .AddTalbezo(SampleConfig.Configure)
    .Build();

var app = builder.Build();
SampleData.Seed(app.Configuration.GetConnectionString("umbracoDbDSN"));
app.UseUmbracoStandIn();
app.Run();

public partial class Program
{
}
