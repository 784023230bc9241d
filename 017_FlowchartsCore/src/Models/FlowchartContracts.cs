namespace Flowcharts.Core.Models;

/// <summary>Versions of the data the add-in stamps on shapes.</summary>
public static class FlowchartContracts
{
    /// <summary>The schema version new shape metadata is written with.</summary>
    public const int CurrentSchemaVersion = 3;
}
