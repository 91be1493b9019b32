namespace Talbezo.Configuration.ContextApps;

public class TalbezoContextAppVisibilityContext : TalbezoContextBase
{
    /// <summary>The Umbraco content, media or member item the app would show on.</summary>
    public object Source { get; set; }
}
