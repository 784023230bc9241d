namespace Flowcharts.Core.Families.Org;

/// <summary>
/// The name prefixes an org chart uses for its shapes.
/// </summary>
public static class OrgPrefixes
{
    /// <summary>Prefixes a person's card shape.</summary>
    public static readonly string Shape = "ORG_";

    /// <summary>Prefixes a connector, so the reporting lines are findable apart from the cards'.</summary>
    public static readonly string Connector = "ORGCONN|";

    /// <summary>Prefixes a connector's label.</summary>
    public static readonly string ConnectorLabel = "ORGLBL|";

    /// <summary>Prefixes a standalone avatar drawn over a card.</summary>
    public static readonly string Avatar = "ORGPIC|";

    /// <summary>Prefixes a fold's "+n" pill.</summary>
    public static readonly string FoldPill = "ORGPILL|";
}
