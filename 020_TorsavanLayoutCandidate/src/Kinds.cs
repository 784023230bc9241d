/*
 * Declares the enums shared across the candidate stage: axes, kinds, relations, rules, outcomes
 * and stop reasons. Each member takes an implicit integer value from 0 in declaration order, so
 * inserting a member anywhere but the end renumbers every member after it. An unset field or
 * default(T) of any of these enums reads as its first member. Three enums are byte-backed, and
 * three are internal to the assembly.
 */
namespace Torsavan.Layout.Candidate;

public enum AdmissionCapability
{
    FirstDomain,
    NaturalReturns,
    SharedInk,
}

public enum AttachmentTemplate
{
    Straight,
    FlowEnd,
    FlowStart,
}

/// <summary>
/// Backed by byte, so a value takes one byte; X is 0 and Y is 1.
/// </summary>
public enum Axis : byte
{
    X,
    Y,
}

public enum BendLicenceKind
{
    StrictAlternatePath,
    InterveningTarget,
    SpaceOverflow,
    SharedTarget,
    ReturningLane,
    SearchBend,
}

public enum ClearanceOffer
{
    Added,
    Strengthened,
    NoProgress,
    SideContradiction,
}

/// <summary>
/// Its names differ from ClearanceOffer's (ClearanceNoProgress versus NoProgress), so the two enums
/// do not map onto each other by name.
/// </summary>
public enum ClearanceOutcome
{
    Converged,
    ClearanceNoProgress,
    ClearanceSideContradiction,
    ClearanceContradiction,
    ClearanceRoundLimit,
    ClearanceRecomputationDisagrees,
    Interrupted,
}

/// <summary>
/// Twenty-six rules, with NodeRankGap at 0 and TreeSpacing at 25.
/// </summary>
public enum ConstraintRule
{
    NodeRankGap,
    NodeInLayerGap,
    StatedSeparation,
    TrackOrder,
    IncidencePoint,
    IncidenceNonEntry,
    StraightEquality,
    CarrierAlong,
    CarrierAcross,
    CarrierHolds,
    ContainmentEdge,
    HeaderThickness,
    LaneWidth,
    InteriorSegmentLength,
    AlignmentWindow,
    ControlRestriction,
    DepartureLength,
    RowCentre,
    TerminalZone,
    HeaderCrossExtent,
    SubColumnContainment,
    SubColumnOrder,
    SubColumnWidth,
    MetricRestriction,
    StatedNodeSeparation,
    TreeSpacing,
}

public enum ConventionProfile
{
    R4,
    R7,
    R8,
    R9,
}

public enum EdgeRelation
{
    Forward,
    SameRow,
    Return,
    SinkArrival,
    Around,
}

public enum EntryRule
{
    UniqueSource,
    SeveralSources,
    EntrylessAnchor,
    SourcesAndEntrylessAnchors,
}

public enum FoldForm
{
    Newspaper,
    Serpentine,
}

public enum FoldGlobalBound
{
    NodeLargerThanInner,
    AreaLargerThanInner,
}

/// <summary>
/// default(FoldProposalStatus) is Proposed, so a status that was never set reads as an offered
/// plan.
/// </summary>
public enum FoldProposalStatus
{
    Proposed,
    NoPlanOffered,
    DoesNotFitFolded,
    BudgetEnded,
    Cancelled,
}

public enum FoldStepEnd
{
    Done,
    Interrupted,
}

public enum FoldWorkEnd
{
    Completed,
    BudgetEnded,
    Cancelled,
}

public enum GapAlternative
{
    Gmin,
    Groom,
}

public enum KNotOfferedReason
{
    Bound,
    ProposalLimit,
}

public enum LooseBand
{
    Before,
    After,
}

/// <summary>
/// Shares five names with VarRole but not their values: NodeCentre is 1 here and 0 in VarRole, so
/// converting between the two by integer cast gives the wrong member.
/// </summary>
public enum MetricTermKind
{
    Origin,
    NodeCentre,
    LaneBoundary,
    PoolStart,
    PoolEnd,
    Track,
}

/// <summary>
/// Internal, like MultiwayVarKind and ParallelShape, so it is visible only inside this assembly.
/// </summary>
internal enum MultiwayKind
{
    Direct,
    Through,
    Drop,
    Corner,
    Continue,
}

internal enum MultiwayVarKind
{
    Flow,
    Cross,
    Bus,
    Spine,
    JunctionFlow,
    JunctionCross,
}

/// <summary>
/// Byte-backed, like Axis and VarRole.
/// </summary>
public enum ObjKind : byte
{
    Node,
    Segment,
    Label,
    Lane,
    LaneBody,
    Header,
    Inner,
}

/// <summary>
/// Forty-four pair rows, from NodeNode at 0 to TreeParallelTouch at 43.
/// </summary>
public enum PairRow
{
    NodeNode,
    NodeSegmentIncident,
    NodeSegmentOther,
    NodeLabel,
    SegmentSegmentConsecutive,
    SegmentSegmentSameGap,
    SegmentSegmentSameRouteOther,
    SegmentSegmentParallelOtherGap,
    SegmentSegmentPerpendicular,
    SegmentLabelCarrier,
    SegmentLabelOther,
    LabelLabel,
    SegmentHeader,
    LabelHeader,
    NodeOwnBody,
    NodeOwnLane,
    NodeOwnHeader,
    NodeOtherLane,
    NodeOtherBody,
    NodeOtherHeader,
    NodeInnerNoLanes,
    NodeInnerWithLanes,
    SegmentLaneBoundary,
    LabelLaneBoundary,
    SegmentInner,
    LabelInner,
    LaneLaneNeighbours,
    LaneLaneOther,
    LaneOwnBody,
    LaneOtherBody,
    LaneOwnHeader,
    LaneOtherHeader,
    LaneInner,
    BodyBody,
    BodyOwnHeader,
    BodyOtherHeader,
    BodyInner,
    HeaderHeader,
    HeaderInner,
    TreeSpineShared,
    TreeJunctionContact,
    TreeLabelShared,
    TreeParallelConflict,
    TreeParallelTouch,
}

internal enum ParallelShape
{
    Spine,
    ForwardU,
    Join,
    Fork,
    Loop,
}

public enum RelationKind
{
    Separation,
    CrossingPermitted,
    Incidence,
    Carrier,
    Containment,
    Adjacency,
    Implied,
    NoRelation,
}

/// <summary>
/// Twenty shapes, with Process at 0.
/// </summary>
public enum ShapeKind
{
    Process,
    Decision,
    Terminator,
    Document,
    Data,
    MagneticDisk,
    Card,
    AlternateProcess,
    PredefinedProcess,
    Connector,
    OffpageConnector,
    InternalStorage,
    Display,
    Delay,
    SummingJunction,
    Preparation,
    ManualInput,
    ManualOperation,
    PunchedTape,
    StoredData,
}

public enum SpacingPolicy
{
    UniformRequiredGap,
    PerPairMinimum,
}

public enum StagePhase
{
    Factory,
    Adapter,
    Admission,
    Compilation,
    PairTable,
    Solve,
    Materialization,
    Evaluation,
    Scoring,
    FoldPrepass,
}

public enum StageStop
{
    BudgetExhausted,
    Cancelled,
}

/// <summary>
/// NodeExceedsUsableFlow comes after Cancelled, so its value is 13, while NodeExceedsUsableCross is
/// 8.
/// </summary>
public enum StructuralOutcome
{
    UnknownPolicyFamily,
    UnknownPolicyVersion,
    ReproductionPolicyNamed,
    UnsupportedShape,
    UnsupportedHeaderSide,
    UnsupportedIrreducibleCycle,
    RequestRefused,
    HardInputNotHonoured,
    NodeExceedsUsableCross,
    SharedExitOutsideScope,
    InScope,
    BudgetEnded,
    Cancelled,
    NodeExceedsUsableFlow,
}

/// <summary>
/// None is first, so default(UsableAreaStop) reads as None rather than as a stop.
/// </summary>
public enum UsableAreaStop
{
    None,
    Found,
    ObstacleLimitExceeded,
    UsableAreaEmpty,
    MissingInnerRectangle,
    Interrupted,
}

/// <summary>
/// Byte-backed, so a role takes one byte.
/// </summary>
public enum VarRole : byte
{
    NodeCentre,
    Track,
    LaneBoundary,
    PoolStart,
    PoolEnd,
    HeaderEdge,
    LabelAnchor,
    Row,
    SubColumnBoundary,
}
