using Microsoft.AspNetCore.Http;

namespace Talbezo.Configuration.Builders.VirtualSubTrees;

public class TalbezoVirtualSubTreeFilterContext : TalbezoContextBase
{
    public TalbezoNodeContext Source { get; set; }
}

/// <summary>The Umbraco tree node a virtual sub tree would show under.</summary>
public class TalbezoNodeContext
{
    public string Id { get; set; }

    public string SectionAlias { get; set; }

    public string TreeAlias { get; set; }

    public FormCollection QueryString { get; set; }
}
