namespace Talbezo;

public static class TalbezoConstants
{
    /// <summary>The site's database, as Umbraco names its connection string.</summary>
    public const string ConnectionStringName = "umbracoDbDSN";
}
