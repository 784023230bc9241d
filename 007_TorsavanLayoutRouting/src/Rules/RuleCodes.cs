namespace Torsavan.Layout.Routing.Rules;

/// <summary>The closed vocabulary of rule codes the checker may emit (decision 1.5).</summary>
/// <remarks>
/// <para>
/// Codes are string constants rather than an enum so each one names itself in the output and no translation
/// table can drift from the list. Every constant here is emitted by the checker; the test suite asserts that each
/// one is produced at least once across the property and mutation tests (a test-obligation, not runtime code).
/// </para>
/// <para>
/// <b>Correction L9.</b> Decision 1.5 printed <c>ArrowAssociation</c>; prose names <c>LabelArrowClearance</c>
/// and <c>LabelFixedArrowClearance</c>, which the enumerated checks require. These are the precise names used.
/// </para>
/// </remarks>
internal static class RuleCodes
{
    /// <summary>A route or label is missing, duplicated, null, or names an unknown or fixed edge.</summary>
    public const string SolutionCompleteness = "SolutionCompleteness";

    /// <summary>A route or label entry follows another in the wrong ordinal edge-ID order.</summary>
    public const string OutputOrder = "OutputOrder";

    /// <summary>A route has fewer than two points, more than <see cref="FlowFrame.MaxRoutePoints"/>, or the wrong bend count.</summary>
    public const string RoutePoints = "RoutePoints";

    /// <summary>A route coordinate is NaN or infinite.</summary>
    public const string NonFiniteCoordinate = "NonFiniteCoordinate";

    /// <summary>A route segment has zero length.</summary>
    public const string ZeroLengthSegment = "ZeroLengthSegment";

    /// <summary>A route segment is neither horizontal nor vertical.</summary>
    public const string Orthogonal = "Orthogonal";

    /// <summary>Two consecutive route segments are on the same axis line (a straight bend that should not exist).</summary>
    public const string CollinearSegments = "CollinearSegments";

    /// <summary>The recorded side pair is not permitted for this edge.</summary>
    public const string PortPairNotAllowed = "PortPairNotAllowed";

    /// <summary>A placed label box has non-positive size or the wrong dimensions.</summary>
    public const string LabelSize = "LabelSize";

    /// <summary>An endpoint does not lie on its port span.</summary>
    public const string EndpointAtPort = "EndpointAtPort";

    /// <summary>The first segment is not perpendicular to the port axis, or runs into the node.</summary>
    public const string DepartureDirection = "DepartureDirection";

    /// <summary>The final segment is not perpendicular to the port axis, or runs into the node.</summary>
    public const string ArrivalDirection = "ArrivalDirection";

    /// <summary>The arrowhead-adjustable final segment is below <c>FinalSegmentMin</c>.</summary>
    public const string FinalSegmentLength = "FinalSegmentLength";

    /// <summary>The bend-adjustable first segment is below <c>FirstSegmentMin</c>.</summary>
    public const string FirstSegmentLength = "FirstSegmentLength";

    /// <summary>An interior segment is below <c>InteriorSegmentMin</c>.</summary>
    public const string InteriorSegmentLength = "InteriorSegmentLength";

    /// <summary>A route contacts its own source or destination node or port.</summary>
    public const string SelfContact = "SelfContact";

    /// <summary>Two edges share a port on a shared node (ports are exclusive per node).</summary>
    public const string PortExclusive = "PortExclusive";

    /// <summary>A route and fixed visible ink occupy the same port span on a shared node.</summary>
    public const string PortOccupied = "PortOccupied";

    /// <summary>A route crosses a foreign port's 6 px mouth on a shared node (ACTOR_LINKS §15.4).</summary>
    public const string EndpointPenetration = "EndpointPenetration";

    /// <summary>A route enters a foreign node's rectangle, or comes within clearance for a non-arriving node.</summary>
    public const string NodeClearance = "NodeClearance";

    /// <summary>Two routes of different edges are closer than <c>RouteClearance</c> or share collinear overlap.</summary>
    public const string RouteClearance = "RouteClearance";

    /// <summary>A route arrival is closer than <c>ArrowClearance</c> to another route on a shared destination node.</summary>
    public const string ArrowClearance = "ArrowClearance";

    /// <summary>A route is within clearance of fixed visible ink it should avoid.</summary>
    public const string FixedRouteClearance = "FixedRouteClearance";

    /// <summary>An arrowhead or final returning segment is crowded by fixed visible ink on its destination.</summary>
    public const string FixedArrowClearance = "FixedArrowClearance";

    /// <summary>An open route comes within clearance of a fixed or dashed label it could touch.</summary>
    public const string FixedLabelClearance = "FixedLabelClearance";

    /// <summary>A route enters or comes within clearance of a pool header band.</summary>
    public const string HeaderClearance = "HeaderClearance";

    /// <summary>A route runs outside its source pool while the graph has more than one pool.</summary>
    public const string PoolContainment = "PoolContainment";

    /// <summary>A route runs through a decoration keepout.</summary>
    public const string KeepoutInterior = "KeepoutInterior";

    /// <summary>A label box crosses or comes within clearance of a node rectangle.</summary>
    public const string LabelNodeClearance = "LabelNodeClearance";

    /// <summary>A label box crosses a pool header band.</summary>
    public const string LabelHeaderClearance = "LabelHeaderClearance";

    /// <summary>An exact label label comes within clearance of another edge's route ink.</summary>
    public const string LabelRouteClearance = "LabelRouteClearance";

    /// <summary>An exact label label comes within clearance of fixed ink they should not merge with.</summary>
    public const string LabelFixedRouteClearance = "LabelFixedRouteClearance";

    /// <summary>An exact label label comes within clearance of another edge's or a fixed arrowhead.</summary>
    public const string LabelArrowClearance = "LabelArrowClearance";

    /// <summary>An exact label label comes within clearance of a fixed arrowhead.</summary>
    public const string LabelFixedArrowClearance = "LabelFixedArrowClearance";

    /// <summary>Two exact label labels come within clearance of each other (edge-order tie-break applies).</summary>
    public const string LabelLabelClearance = "LabelLabelClearance";

    /// <summary>A label overlaps a fixed label it must keep clear of.</summary>
    public const string LabelFixedLabelClearance = "LabelFixedLabelClearance";

    /// <summary>A label overlaps, encloses, or comes within clearance of a pool container rectangle that is
    /// not its own (the keepout form of containment).</summary>
    public const string LabelPoolContainment = "LabelPoolContainment";

    /// <summary>A label box crosses or comes within clearance of a decoration keepout it should avoid.</summary>
    public const string LabelKeepoutInterior = "LabelKeepoutInterior";

    /// <summary>A label is not inside its own carrier, or its carrier lies on a node mouth or header band.</summary>
    public const string LabelCarrier = "LabelCarrier";

    /// <summary>A label's measured-centre offset from its carrier midpoint exceeds one unit.</summary>
    public const string LabelCentred = "LabelCentred";

    /// <summary>A label is not inside the carrier's open core minus a terminal zone at each anchor.</summary>
    public const string LabelCarrierFit = "LabelCarrierFit";

    /// <summary>A label centre is within a pinned terminal zone on the entry side of its anchor.</summary>
    public const string LabelTerminalZone = "LabelTerminalZone";

    /// <summary>A return route's front label left the existence-checked cross band.</summary>
    public const string LabelCrossBand = "LabelCrossBand";

    /// <summary>A return route's label sits on the wrong side of its source-pair mean (Correction L8).</summary>
    public const string LabelSourceOffset = "LabelSourceOffset";

    /// <summary>A forward pair or corner segment runs against flow.</summary>
    public const string Monotone = "Monotone";

    /// <summary>A supported same-line forward edge is not one straight segment.</summary>
    public const string Straight = "Straight";

    /// <summary>A decision split or rejoin edge is not straight.</summary>
    public const string DecisionBranchStraight = "DecisionBranchStraight";

    /// <summary>A same-row flow-forward edge does not have an ideal or exact-fit rail.</summary>
    public const string SameRowStraight = "SameRowStraight";

    /// <summary>Two equal-source forward edges stay on the same row (§9.3 wants distinct rows when flow allows).</summary>
    public const string CrossFlowRows = "CrossFlowRows";

    /// <summary>Adjacent positioned rows leave less than the model's strict elbow clearance between boundaries.</summary>
    public const string RowSpacing = "RowSpacing";

    /// <summary>A return route leaves its lane's side corridor (lane order did not follow arrival order).</summary>
    public const string ReturnCorridor = "ReturnCorridor";

    /// <summary>Two return lanes' corridors overlap.</summary>
    public const string ReturnLane = "ReturnLane";

    /// <summary>Two return lanes' exact label spans overlap even though their corridors do not.</summary>
    public const string ReturnLabelLane = "ReturnLabelLane";

    /// <summary>A forward route enters a fixed under-back source or destination lane and therefore reads as returning.</summary>
    public const string UnderBackLane = "UnderBackLane";

    /// <summary>A return edge sharing a row with another edge's endpoint.</summary>
    public const string SameRowReturn = "SameRowReturn";

    /// <summary>A short 3-point return route that should be 2 points (its forward jog is unjustified).</summary>
    public const string ForwardJog = "ForwardJog";

    /// <summary>Lane count times <c>LanePitch</c> exceeds <c>MaxLaneWidth</c>.</summary>
    public const string LaneWidths = "LaneWidths";

    /// <summary>An adjacent pair of lanes' exact label spans cannot fit within the lane pitch (LB5 / decision 7.6).</summary>
    public const string LaneLabelFit = "LaneLabelFit";

    /// <summary>A fold or back corridor outside a cycle's canonical order, or inside the forward-edge region.</summary>
    public const string FoldBandOrder = "FoldBandOrder";

    /// <summary>A fold corridor spans correctly but its endpoint lies outside the canonical row cycle.</summary>
    public const string FoldTurnSpan = "FoldTurnSpan";

    /// <summary>A fold corridor runs closer than <c>RouteClearance</c> to a fixed node, header, or
    /// keepout (PLAN-TECHNICAL §8.7 decision 3 "fixed-node clearances").</summary>
    public const string FoldTurnClearance = "FoldTurnClearance";

    /// <summary>Returns whether the code reports generated geometry overlapping or crowding fixed visible ink.</summary>
    public static bool IsFixedGeometry(string code) => code is
        PortOccupied or FixedRouteClearance or FixedArrowClearance or FixedLabelClearance or
        LabelFixedRouteClearance or LabelFixedArrowClearance or LabelFixedLabelClearance;
}
