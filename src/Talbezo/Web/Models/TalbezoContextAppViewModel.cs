namespace Talbezo.Web.Models;

public class TalbezoContextAppViewModel
{
    /// <summary>The Udi of the node the app shows on: the parent key of its collections.</summary>
    public string NodeUdi { get; set; }

    /// <summary>
    /// Null when the app has no configured relative position.
    /// </summary>
    public TalbezoContextAppRelativePositionViewModel RelativePosition { get; set; }
}

public class TalbezoContextAppRelativePositionViewModel
{
    public string Target { get; set; }

    public string Type { get; set; }
}
