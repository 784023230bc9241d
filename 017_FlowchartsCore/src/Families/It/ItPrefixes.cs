namespace Flowcharts.Core.Families.It;

/// <summary>
/// The prefixes the IT family gives its shapes, connectors, connector labels,
/// zone bands and zone icons.
/// </summary>
public static class ItPrefixes
{
    /// <summary>
    /// These are readonly fields rather than constants, so other assemblies read their values at
    /// run time.
    /// </summary>
    public static readonly string Shape = "IT_";
    public static readonly string Connector = "ITCONN|";
    public static readonly string ConnectorLabel = "ITLBL|";
    public static readonly string Zone = "ITLANE|";
    /// <summary>
    /// Each connector, label, lane and zone-icon prefix ends in "|", which keeps it apart from the
    /// text after it.
    /// </summary>
    public static readonly string ZoneIcon = "ITZI|";
}
