namespace Torsavan.Layout.Candidate;

/// <summary>
/// Decides which <see cref="PairRow"/> values need a
/// <see cref="PairEntry.Separation"/> choice at all.
/// </summary>
public static class PairRows
{
    /// <summary>
    /// True for the rows whose pairs carry a separation choice; false for
    /// every other row.
    /// </summary>
    public static bool NeedsSeparationChoice(PairRow r) => r switch
    {
        PairRow.NodeSegmentOther
            or PairRow.NodeLabel
            or PairRow.SegmentSegmentSameRouteOther
            or PairRow.SegmentSegmentParallelOtherGap
            or PairRow.SegmentSegmentPerpendicular
            or PairRow.SegmentLabelOther
            or PairRow.LabelLabel
            or PairRow.SegmentHeader
            or PairRow.LabelHeader => true,
        _ => false,
    };
}
