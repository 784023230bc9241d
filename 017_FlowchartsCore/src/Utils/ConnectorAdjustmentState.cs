namespace Flowcharts.Core.Utils;

/// <summary>One connector segment adjustment together with the topology it was captured against.</summary>
public sealed record ConnectorAdjustmentState(
    int PointIndex, bool Vertical, float T, float O = 0f, int PointCount = 0, int AxisMask = 0)
{
    /// <summary>True when the recorded topology is known and equals the live point count and axis mask.</summary>
    public bool MatchesTopology(int pointCount, int axisMask) =>
        PointCount > 0 && PointCount == pointCount && AxisMask == axisMask;
}
