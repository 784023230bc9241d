/*
 * Models a uniform enlargement held as a whole number of 1/1024 steps above 1 and up to 2, plus
 * versioned rule texts and the enums the scoring code uses to report outcomes, roles, policies and
 * refusals. UniformScale builds instances only through Of, LadderFor and NineEighths. Its Compare
 * does exact integer arithmetic on Dyadic mantissas and exponents, so no admission test depends on
 * floating-point rounding. The Enlarge and Shrink methods apply or undo the ratio StepCount/1024
 * on lengths. Each rule class pairs a Version tag with a Binding text that starts with that tag.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.Globalization;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using Torsavan.Layout.Model;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Scoring;

/// <summary>
/// Enlargement ratio StepCount/1024; as a record, two instances are equal exactly when their step
/// counts match, so any 1152-step scale equals NineEighths.
/// </summary>
public sealed record UniformScale
{
    /// <summary>
    /// Version tag for this scale's rules, kept apart from the other rule families' tags.
    /// </summary>
    public const string Version = "uniform-scale/1";
    /// <summary>
    /// Denominator of every scale: one step is 1/1024 of the unscaled size, and a StepCount of 1024
    /// would mean no change.
    /// </summary>
    public const int Steps = 1024;
    /// <summary>
    /// Log2 of Steps, used as the shift and exponent offset that turn step counts into Dyadic
    /// exponents and back.
    /// </summary>
    private const int StepBits = 10;
    /// <summary>
    /// Upper bound of 2048 steps, an enlargement of exactly 2.
    /// </summary>
    private const int MostSteps = 2048;

    private readonly int stepCount;

    /// <summary>
    /// Only Of, LadderFor and NineEighths call this, and each passes a count from 1025 to 2048, so
    /// every instance enlarges by more than 1 and at most 2.
    /// </summary>
    private UniformScale(int steps) { stepCount = steps; }

    public int StepCount => stepCount;

    /// <summary>
    /// Exact value StepCount·2^-10; for example 1152 gives 1152·2^-10 = 1.125.
    /// </summary>
    public Dyadic Enlargement => Dyadic.Create(new BigInteger(StepCount), exponent: -10);

    /// <summary>The enlargement as the fraction StepCount/1024 in lowest terms, in the invariant culture.</summary>
    public string Text
    {
        get
        {
            int number = StepCount, denominator = Steps;
            // Since the denominator is a power of two, halving while both parts are even fully
            // reduces the fraction: 1152/1024 becomes 9/8 after seven halvings, 1536/1024 becomes
            // 3/2, and an odd count such as 1025 stays 1025/1024.
            while (number % 2 == 0 && denominator % 2 == 0) { number /= 2; denominator /= 2; }
            return number.ToString(CultureInfo.InvariantCulture) + "/" + denominator.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Returns the scale whose ratio equals the given value exactly, or null when that value is not
    /// a whole number of steps in the range above 1 and up to 2.
    /// </summary>
    public static UniformScale? Of(Dyadic enlargement)
    {
        // A non-positive value can never qualify. An exponent below -10 would make the shift count
        // negative, which on BigInteger shifts right and would silently drop bits, so such values
        // are refused here.
        if (enlargement.Sign <= 0 || enlargement.Exponent < -StepBits) return null;
        // Converts mantissa·2^exponent into a count of 2^-10 steps; for example 9·2^-3 (9/8) gives
        // 9 << 7 = 1152.
        var steps = enlargement.Mantissa << (enlargement.Exponent + StepBits);
        // Accepts only counts from 1025 to 2048, so 1 (1024 steps) and anything above 2 give null;
        // the int cast is safe inside that range.
        return steps > Steps && steps <= MostSteps ? new UniformScale((int)steps) : null;
    }

    /// <summary>
    /// True when smallest·1024 &gt;= floor·StepCount, that is, when this ratio is at most
    /// smallest/floor. With smallest 9 and floor 8, NineEighths passes (9216 &gt;= 9216, so
    /// equality admits), but a 1153-step scale fails (9216 &lt; 9224).
    /// </summary>
    public bool Admitted(Dyadic smallest, Dyadic floor) => smallest.Sign > 0 && Compare(smallest, Steps, floor, StepCount) >= 0;

    /// <summary>
    /// Returns the admissible scales to try: the largest admitted step count, and NineEighths
    /// before it when that largest count is above 1152. Returns empty when nothing above 1 is
    /// admitted.
    /// </summary>
    public static ImmutableArray<UniformScale> LadderFor(Dyadic smallest, Dyadic floor)
    {
        // With a non-positive smallest or floor no ratio is meaningful, so no scale is offered.
        if (smallest.Sign <= 0 || floor.Sign <= 0) return ImmutableArray<UniformScale>.Empty;
        int low = Steps, high = MostSteps;
        // If even 1025 steps fails the Admitted test, no scale above 1 fits. After this check the
        // search below is guaranteed to end at 1025 or more.
        if (Compare(smallest, Steps, floor, Steps + 1) < 0) return ImmutableArray<UniformScale>.Empty;
        while (low < high) // at least Steps is admitted; search [Steps, high]
        {
            // Rounds mid upward so that when high = low + 1 the probe lands on high, and the loop
            // always narrows instead of repeating low.
            var mid = (low + high + 1) / 2;
            // Keeps the invariant that low is admitted and everything above high is not. For
            // smallest 11 and floor 10 the search ends at 1126, since 11·1024 = 11264 >= 10·1126
            // but not 10·1127; a ratio of 2 or more ends at 2048.
            if (Compare(smallest, Steps, floor, mid) >= 0) low = mid; else high = mid - 1;
        }
        // Largest admitted count, always from 1025 to 2048 here.
        var default_ = new UniformScale(low);
        // A largest count at or below 1152 (for example 1126) yields one rung. A larger one, such
        // as 1536 for smallest/floor = 1.5, yields NineEighths followed by it.
        return low <= NineEighths.StepCount ? [default_] : [NineEighths, default_];
    }

    private static int Compare(Dyadic a, int m, Dyadic b, int n)
    {   // a·m vs b·n by exact rational arithmetic
        // Both sides are scaled by 2^-shift, the smaller exponent, so both shifts are non-negative
        // and the comparison stays exact on integers. For a = 9·2^0, m = 1024 and b = 1·2^3, n =
        // 1152, the shift is 0 and both sides are 9216, giving 0.
        var shift = Math.Min(a.Exponent, b.Exponent);
        // Multiplication binds tighter than <<, so the product is formed first and then shifted.
        var left = a.Mantissa * m << (a.Exponent - shift);
        var right = b.Mantissa * n << (b.Exponent - shift);
        return left.CompareTo(right);
    }

    /// <summary>
    /// Multiplies by StepCount and lowers the exponent by 10, which is exact with no rounding; zero
    /// is returned as given. With NineEighths, 8 (1·2^3) becomes 1152·2^-7 = 9.
    /// </summary>
    public Dyadic Enlarge(Dyadic value)
        => value.IsZero ? value : Dyadic.Create(value.Mantissa * StepCount, value.Exponent - StepBits);

    /// <summary>
    /// Unscaled length of a route's last segment, 8 pt.
    /// </summary>
    public static Dyadic LastSegmentPt { get; } = Dyadic.FromInteger(8);

    /// <summary>
    /// With no scale the length stays 8 pt; with NineEighths it becomes 9.
    /// </summary>
    public static Dyadic LastSegment(UniformScale? rung) => rung?.Enlarge(LastSegmentPt) ?? LastSegmentPt;

    /// <summary>
    /// Divides in double by StepCount/1024 and rounds the result to float; for example 9 with
    /// NineEighths gives 8. Zero is returned directly.
    /// </summary>
    public float Shrink(float value) => value == 0f ? 0f : (float)(value / (StepCount / (double)Steps));

    /// <summary>
    /// Converts the exact value to double and then to float before dividing, so the result carries
    /// only binary32 precision and is not the exact inverse of Enlarge.
    /// </summary>
    public Dyadic Shrink(Dyadic value) => Dyadic.FromBinary32(Shrink((float)Math.ScaleB((double)value.Mantissa, value.Exponent)));

    /// <summary>
    /// 1024 + 1024/8 = 1152 steps, the ratio 9/8; LadderFor puts it first whenever the admitted
    /// maximum exceeds it.
    /// </summary>
    public static UniformScale NineEighths { get; } = new(Steps + Steps / 8);
}

/// <summary>
/// Holds the versioned rule text for labels on returns that leave a Decision.
/// </summary>
public static class DecisionReturnLabels
{
    public const string Version = "decision-return-labels/1";
    /// <summary>
    /// The tag at the start of this text is written out again rather than built from Version, so
    /// the two strings must be changed together.
    /// </summary>
    public const string Binding = "decision-return-labels/1 (a natural return out of a Decision into another lane may carry its label on the BackSide construction alone: the return leaves the decision's flow-start side, runs against the flow along the decision's own column inside the source lane to the target's row, then crosses into the target's side facing the source lane; the label lies on that first segment, centred across it, its near edge exactly D beyond the decision's flow-start side, the segment at least D plus the label's flow extent plus 4.75 long, the label inside the source lane with 4 pt to its borders and at least D from every node outline; ordinary unfolded stages only; SideBack, UnderBack, folded stages and other sources keep a cross-lane return's label refused)";
}

/// <summary>
/// Holds the versioned rule text for return labels from sources other than a Decision.
/// </summary>
public static class ProcessReturnLabels
{
    public const string Version = "process-return-labels/1";
    /// <summary>
    /// This text refers to decision-return-labels/1 by its literal tag, so a new
    /// DecisionReturnLabels.Version leaves this wording unchanged.
    /// </summary>
    public const string Binding = "process-return-labels/1 (a natural return whose source is not a Decision may carry its label on the carriers a Decision's return label uses, at the same exact position: in-lane and unfolded, on AroundSide, OuterCorridor and OuterCorridorTop, centred across the corridor, its near edge exactly D beyond the source's flow-start side and its far edge at least 7 before the corridor's end bend into the last segment (4.75 on OuterCorridorTop), the flow solve holding D, the label and that clearance before solving and the corridor moved out, before the cross solve, until the label clears every item of its track whose flow extent comes near it by its half cross extent plus D to a node, 4 to a label, 4.75 to a stroke and 7 to a terminal segment; into another lane and unfolded, on the BackSide construction alone, as decision-return-labels/1 draws it; in-lane in a fold/2 band, on the source run, centred on the source's row with its near edge exactly D beyond the source's cross side and no node of the track beside the label's whole flow band; the label adds no site and changes no port role; SideBack, UnderBack, folded cross-lane returns, laned folds and lane-serpentine columns keep such a label refused)";
}

/// <summary>
/// Holds the versioned rule text for drawing several links between the same consecutive pair in a
/// loose run.
/// </summary>
public static class LooseParallelLinks
{
    public const string Version = "loose-parallel-links/1";
    /// <summary>
    /// The text cites loose-bands/2 and parallel-bundles/1 by their literal tags rather than
    /// through their constants.
    /// </summary>
    public const string Binding = "loose-parallel-links/1 (within loose-bands/2: the k >= 2 links between a successive pair u then v of a loose run, in parallel-bundles/1's member order (unlabelled first, then the label's rendering identity, then the edge id), are drawn at side midpoints only, the centre unused: the first is the spine, one straight segment from u's flow-end side to v's flow-start side; the next each take a forward U on a cross side free at both ends, the side facing away from the lanes before the side facing them; each further one takes, on a side carrying none of the group's corridors, a fan-in converging into the spine's join at v's flow-start side (one shared last segment and arrowhead), else a fan-out from the spine's fork at u's flow-end side, else a loop through both; any further one is a loop nested inside every corridor already on the side with fewer of them, the outer side on a tie, so no count is capped; a cross side is free when neither the attachment nor an earlier group of the run holds it; junctions take runs LT, LT + 19, ... from their shared side in member order, measured from u's or v's box; corridor offsets from the band's centre line, read at D 14 so the band is reserved before any D is chosen, are R6's offset (raised to the larger box half plus 14 plus half the label's cross extent when labelled, and beyond the spine's label) for the innermost corridor of a side and each next one max(22, the two labels' half cross extents plus 8) further out; the spine's label is centred on the centre line mid-gap, 13.5 from every junction; a forward U's or fan-in's label lies on its corridor with its near edge exactly D beyond u's box, a fan-out's or loop's 4.75 after its arm, every far edge 7 before a bend into an arrowhead segment and 4.75 before any other; the pair's gap is the largest of the spine's link gap and every member's demand; each band has an outer and an inner reach (its content's largest distance from its centre line away from the lanes and toward them), the centre line the outer reach from the pool edge and the lanes 8 beyond the inner reach)";
}

/// <summary>
/// Members have no explicit values after NoOutcome, so they are numbered in declaration order, and
/// inserting a member renumbers every member after it.
/// </summary>
public enum ScoreRejection
{
    /// <summary>
    /// Zero value, so a default or unset ScoreRejection reads as NoOutcome.
    /// </summary>
    NoOutcome = 0,
    NullInput,
    MalformedJson,
    MalformedRequest,
    MalformedDrawing,
    UnknownDrawingProperty,
    InvalidId,
    DuplicateId,
    UnknownNodeId,
    UnknownEdgeId,
    UnknownLaneId,
    UnsupportedFlowDirection,
    UnsupportedArrowDirection,
    UnsupportedNodeKind,
    UnsupportedSizePolicy,
    NonFiniteNumber,
    NegativeSize,
    BoxBelowAuthoredFloor,
    FontChanged,
    MissingNode,
    MissingRoute,
    MissingLane,
    MissingLabel,
    UnexpectedLabel,
    RouteEndpointMismatch,
    RouteTooShort,
    ZeroLengthSegment,
    NonOrthogonalSegment,
    RouteReversal,
    RouteEndNotOnNode,
    UnknownSide,
    ArithmeticDomainExceeded,
    IncomparableVectors,
    UnknownRequestField,
    UnsupportedRequestMember,
    UnsupportedPinKind,
    UnestablishedSemanticVersion,
    InvalidSemanticVersion,
    MissingMeasurement,
    ExtraMeasurementRecord,
    DuplicateMeasurementRecord,
    MeasurementRecordMismatch,
    AssignedSizeBelowFloor,
    AssignedSizeMismatch,
    AssignedBandMismatch,
    HeaderCrossExtentBelowMinimum,
    UndeterminedHeaderAxis,
    MalformedMeasurementInput,
    UnsupportedValidationProfile,
    UnverifiedMeasurementBasis,
    ForeignDomainCheck,
    UndefinedPolicy,
    UnsupportedPolicyDomain,
    UndefinedDomainProfile,
    LooseNodeWithLane,
    LooseWithoutLanes,
    ZeroExtent,
    IconModeUnsupported,
    IconPositionUnsupported,
    IconPositionWithoutText,
    IconSizeUnsupported,
    IconSizeNotPositive,
    IconTextWithoutText,
    IconOnlyWithText,
    IconFontMismatch,
    OrderingUnknownRelation,
    OrderingUnknownNode,
    OrderingSelfReference,
    OrderingDuplicate,
    OrderingWeightInvalid,
    OrderingCycle,
    MeasurementMissing,
}

/// <summary>
/// None is 0 and is the default for an unset role.
/// </summary>
public enum ObstacleRole
{
    None = 0,
    Foreground,
    Background,
    EmptyPlaceholder,
}

/// <summary>
/// With no None member, the default value of this enum is ReadingForwardV1.
/// </summary>
public enum ComparisonPolicy
{
    ReadingForwardV1 = 0,
    ReadingForwardDagV2,
}

/// <summary>
/// The default value is R7, the zero member.
/// </summary>
public enum DomainProfile
{
    R7 = 0,
    R8,
}

/// <summary>
/// None is 0; the other terms take consecutive values in the order listed.
/// </summary>
public enum DecidingTerm
{
    None = 0,
    Crossings,
    AuthoredFontLoss,
    R1,
    R2,
    R3,
    R4,
    RawBends,
    ActualLength,
    ChargedGrowth,
    Joins,
    CanonicalGeometry,
    Identical,
}

/// <summary>
/// None is the default value.
/// </summary>
public enum DomainCheckKind
{
    None = 0,
    ContextBinding,
    ExactSizeAssignment,
    AdmissionChecks,
}

/// <summary>
/// None is 0; C2bRegression is a name used as it stands.
/// </summary>
public enum ContextKind
{
    None = 0,
    Admitted,
    C2bRegression,
}

/// <summary>
/// Several members share one line but still number consecutively from None = 0.
/// </summary>
public enum PolicyDomainCause
{
    None = 0,
    UnsupportedCycle, UnsupportedNodeKind, UnsupportedPin, UnsupportedObstacle,
    MissingInnerRectangle, UnsupportedLaneOrientation, UnsupportedHeaderSide,
    NoEligibilityProof, ForeignEligibilityProof, DomainProfileMismatch,
}

/// <summary>
/// None is 0; the rest number consecutively in declaration order.
/// </summary>
public enum OrderingKind {
    None = 0, AlongFlowOrder, SameLevel,
    AcrossFlowOrder, AcrossFlowAlignment,
}

public enum OrderingRelation {
    None = 0, RightOf, LeftOf, Above, Below, SameRow, SameColumn,
}

/// <summary>
/// No explicit values, so Unclassified is 0 and is the default.
/// </summary>
public enum MemberClass { Unclassified, Semantic, Provenance, Container }

public enum MeasurementBasis
{
    None = 0,
    SyntheticTest,
    Heuristic,
    HostTextFit,
}

/// <summary>
/// Has no access modifier, so it is internal to the assembly, as is MemberPresence below.
/// </summary>
enum MemberKind { String, Number, Integer, Bool, Object, Array, EmptyArray, NullOnly }

enum MemberPresence { Required, Optional }

/// <summary>
/// None is 0 and is separate from the four sides.
/// </summary>
public enum NodeIconPosition
{
    None = 0,
    Above,
    Right,
    Below,
    Left,
}

/// <summary>
/// IconText is 0, so a default mode is IconText.
/// </summary>
public enum NodeIconMode
{
    IconText = 0,
    IconOnly,
}

/// <summary>
/// None is the default, the zero member.
/// </summary>
public enum PriorValidationRequirement
{
    None = 0,
    Pins,
    Obstacles,
    CrossingsAndOverlaps,
    NativeAttachment,
    TextFit,
    FullValidity,
    ExactSizeAssignment,
    ContextBinding,
}

/// <summary>
/// None is the default, the zero member.
/// </summary>
public enum CarrierKind { None, Node, EdgeLabel, LaneHeader }

/// <summary>
/// Holds loose-bands/2's rule texts. Binding is assembled at compile time from the other constants,
/// so editing the two placement rules or ConstructionLimits changes Binding too.
/// </summary>
public static class LooseBandsTwo
{
    public const string Version = "loose-bands/2";
    public const string SideDownTargetPlacement = "attachment-aware SideDown target placement";
    /// <summary>
    /// The same wording appears literally inside SideDownTargetPlacementRule rather than being
    /// concatenated, so changing this constant does not change that rule or Binding.
    /// </summary>
    public const string FacingOrder = "R3c's standard SideDown side is the cross side opposite its facing side, and where no column relation gives the facing side the target's free cross sides are taken in order from the source's cross side its selected attachment leaves free, the side away from the band that attachment faces, Left first only where the attachment reserves neither cross side or both";
    public const string SideDownTargetPlacementRule = "attachment-aware SideDown target placement: inside R3c's Top option, on a bound loose-bands/2 scene, the only forward entry of a lane node from a Process source, never a decision branch, whose selected attachment reserves the standard side R3c's SideDown leaves the source by leaves the source's other cross side, which must be free, and one whose selected attachment leaves the standard side free but reserves the source's flow-end side, the entry's straight place, leaves the standard side; it runs into the target's Top, and the target takes a column of its own beyond the source on the side it leaves by, its box D beyond the source's (its centre the source's plus or minus both half widths and D, through the side-column mechanism); R3c's standard SideDown side is the cross side opposite its facing side, and where no column relation gives the facing side the target's free cross sides are taken in order from the source's cross side its selected attachment leaves free, the side away from the band that attachment faces, Left first only where the attachment reserves neither cross side or both; departure side, target offset and SideDown sign agree, every placement and site fixed before it is honoured and no target is moved after the solve";
    public const string DownSideTargetPlacement = "attachment-aware DownSide target placement";
    public const string DownSideTargetPlacementRule = "attachment-aware DownSide target placement: inside R3c's DownSide options, on a bound loose-bands/2 scene whose selected attachment reserves the target's Top, the entry's straight place, the only forward entry of a lane node from a Process source, never a decision branch, drops from the source's flow-end side, which must be free, and runs across into the target's free cross side in R3c's order, and the target takes a column of its own beyond the source on the side away from that entry, its entry side the terminal reach beyond the source's centre line, LT = max(14, ceil(D + 3/4)), or for a labelled entry the larger of LT and half the label's width plus D (the side-column mechanism with incoming-groups/2's side-aligned reach); entry side, target offset and DownSide sign agree, every placement and site fixed before it is honoured and no target is moved after the solve";
    /// <summary>
    /// Describes the role of a run-overlap check; the string is a constant text, not executable
    /// logic.
    /// </summary>
    public const string RunOverlapBackstop = "the band order's fixed flow rows hold the runs of different neighbours apart and the templates' offsets the runs of one neighbour, so this check is a backstop and its firing a producer defect";
    public const string BandOrderEnumeration = "the band orders: in each band with two or more neighbour groups (a group the attached runs of one neighbour in the band, kept together in template order, flow-start, straight, flow-end) a permutation of its groups, one digit a group naming its place in the band's canonical sequence, and then, in each band with k >= 1 groups, one gap digit for each unattached run of the band in the runs' canonical order (by the planning-frame hint flow coordinate of the first member, then its ordinal id), digit t putting the run in gap (h + t) mod (k + 1), gap j the free interval after the first j groups of the chosen order (gap 0 from the body's start, gap k to the body's end) and h the run's hint gap, the number of the band's groups whose least hint flow coordinate lies before the least of the run's members; band 0's digits first, each band's permutation before its gap digits; the canonical first order by the least planning-frame hint flow coordinate of each group's run members, ties by ordinal neighbour id, with every gap digit 0, then lexicographic successors, the later digits advancing first (a band's gap digits as an odometer, then its permutation by lexicographic permutation successors, then the band before); a band with fewer than two groups has no permutation digit, and an unattached run in a band without a group has one gap, the band's whole body, and no digit";
    public const string ConstructionLimits = "an unattached run takes a gap between consecutive neighbour groups of its band or at an end of the body, never a place between two runs of one neighbour, and the runs of one gap keep their canonical order; an attachment nearer than D to a loose box, or than 8 to another attachment, of its own neighbour's runs or of a neighbour's runs in the other band is refused (LooseAttachmentInkConflict), not generated as a row; the D3 precedence of an attachment against a lane item is taken from the least solution and not enumerated";
    /// <summary>
    /// Wording for a refusal that stems from the construction family's limits.
    /// </summary>
    public const string ConstructionLimit = "a construction limit of loose-bands/2's declared family, not a claim that the request is infeasible";
    /// <summary>
    /// Built from Version so the tag stays in step with the text. The concatenation of constants
    /// makes the whole Binding a compile-time constant.
    /// </summary>
    public const string Binding = Version + " (whole directed simple paths of loose nodes, each unattached or attached by one unlabelled edge at a path end to one node of the first or last lane, several components on one neighbour allowed, into or out of it, at most two more than the bands the neighbour's lane is adjacent to and at most one straight-only attachment a band; the neighbour's entries, exits, returns and attachments take distinct sites in one joint allocation before placement, "
        + "with the " + SideDownTargetPlacementRule
        + " and the " + DownSideTargetPlacementRule
        + "; an attachment is straight from the neighbour's side facing its band (the loose end on the neighbour's row), or bent once from the neighbour's flow-end or flow-start side into the loose end's side facing the lanes, never from the far side, and an attachment whose source is a decision is straight only; no labelled attachment, no parallel loose edge, unfolded proposals only; a band is as thick as the largest stacking extent of its members and in-band link labels, the lanes end 8 pt after a non-empty band and leave a positive residual lane rectangle, every band box is centred on the band's centre line; a departing bent attachment's loose end lies at least the neighbour's half flow extent plus D + 3 from the neighbour's centre, an arriving one's at least that half extent plus max(14, D + 3/4); a run's extent covers its members and internal labels, and the runs of one neighbour in a band keep max(D + 8, 16) between them in template order (flow-start, straight, flow-end); "
        + "in each band the neighbour groups (the runs of one neighbour, kept together) follow the slot's band order, consecutive groups P then Q held by the fixed flow row "
        + "y(Q's neighbour) + Delta(first run of Q) + lo(first run of Q) - (y(P's neighbour) + Delta(last run of P) + hi(last run of P)) >= max(D + 8, 16), added to the flow solve before its first round, each Delta the least offset and each lo and hi the run's whole extent, so every two attached runs of a band keep max(D + 8, 16) between them; after the solve, the attached runs fixed, each unattached run takes the gap of its band its gap digit gives it, from max(D + 8, 16) after the groups before it (or the body's start, 8 inside the lanes' flow ends less the header band) to max(D + 8, 16) before the groups after it (or the body's end), the runs of one gap packed in their canonical order max(D + 8, 16) apart and centred in the gap, and a gap too short for its runs refuses that band order (OuterBandSpaceShortage, naming the gap); " +
        "on the solved geometry, never moved, every attachment segment's swept envelope (3/4 across, 3 across a terminal segment, 3/4 caps) keeps D from every node but its own contact, 4 from every label and 8 from every other route's envelope, an attachment segment against another neighbour's loose box (D) or attachment (8) in its band held by generated flow rows in the chosen band order; its construction limits: " + ConstructionLimits + "; " +
        "attachment vectors run all straight first, then by bend count, then lexicographically by template (straight, flow-end, flow-start), one charge a vector reached, and within each vector " + BandOrderEnumeration + ", one charge an order reached; a slot's attachment vector and then its band order break a tie of the complete existing key; band assignments run in canonical order (components off their hint, then lexicographic flip sets), one with no valid vector skipped on a charged proof; per usable rectangle each is funded floor(A / K) of the request's remaining credit A with K assignments still to have their turn, until the first drawn and bound)";
}

/// <summary>
/// Node kinds are kept as the digit strings "1", "2" and "3", not numbers, and the class is
/// internal.
/// </summary>
internal static class NodeKinds
{
    public const string Process = "1";
    public const string Decision = "2";
    public const string Terminator = "3";
}

/// <summary>
/// Has no None member, so its default value is NullInput.
/// </summary>
public enum FoldBindingRefusal
{
    NullInput,
    ForeignDomainCheck,
    FoldPlanMalformed,
    SubColumnMissing,
    SubColumnInverted,
    SubColumnOverlap,
    SubColumnOutsideLane,
    SubColumnBoundaryMismatch,
    NodeOutsideSubColumn,
    BandOrderViolated,
    TransitionSetMismatch,
}

/// <summary>
/// Its two names also appear in FoldBindingRefusal but with different numbers (0 and 1 here, 2 and
/// 9 there), so any mapping between the enums must go by name, not by casting.
/// </summary>
public enum FoldPlanRefusal
{
    FoldPlanMalformed,
    BandOrderViolated,
}

/// <summary>
/// Has no None member, so its default value is NullInput.
/// </summary>
public enum FoldScoreRefusal
{
    NullInput,
    ForeignDomainCheck,
    NoEligibilityProof,
    ForeignEligibilityProof,
    DomainProfileMismatch,
    NoBinding,
    ForeignBinding,
    FoldPlanMismatch,
    BindingDrawingMismatch,
    ScoringRefused,
}

/// <summary>
/// Holds the versioned rule text for an optional authored node box.
/// </summary>
public static class NodeBoxes
{
    public const string Version = "node-boxes/1";
    /// <summary>
    /// The text names the rejection codes ZeroExtent and NegativeSize, which exist in
    /// ScoreRejection.
    /// </summary>
    public const string Binding = "node-boxes/1 (intent.nodes[].box {x, y, width, height} is where the node stands on the slide now, in slide points on the request's slide: optional per node, a preference read for the anchor of a loop that no edge enters, never a pin and never a size; a box of zero width or height ZeroExtent, a negative one NegativeSize)";
}
