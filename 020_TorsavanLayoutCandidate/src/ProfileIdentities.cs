/*
 * Groups versioned string identifiers, plus a few integer limits, for three profiles and for
 * incoming constructions and objectives. Most identifiers pair a base name with a version after a
 * slash, and several base names appear here with more than one version. Because every member is
 * const, its value is compiled into each caller, so any assembly that reads one must be rebuilt
 * after a change.
 */
namespace Torsavan.Layout.Candidate;

/// <summary>
/// Profile and Checker hold the same string.
/// </summary>
public static class ThirdProfileIdentity
{
    public const string Profile = "link-compact-lanes/3";
    public const string Checker = "link-compact-lanes/3";
    public const string AdmissionNaturalReturns = "natural-returns/1";
    public const string AdmissionSharedInk = "shared-ink/1";
    public const string AdmissionHeaderEnds = "header-ends/1";
    public const string TreeMember = "mergeTrees";
    public const string Comb = "comb/1";
    public const string SizeConvention = "structural/size-classes-native-text/1";
    /// <summary>
    /// These two are fragments, not whole identifiers: the prefix ends with a slash, and the suffix
    /// is a slash followed by a version.
    /// </summary>
    public const string MeasurementConventionPrefix = "host-native/";
    public const string MeasurementConventionSuffix = "/1";
    public const string TypographyPolicy = "effective-typography/product-header-11-regular/1";
    public const string NodeWrapPolicy = "node-wrap/format-default/1";
    public const string HeaderExtentBracket = "header-extent-bracket/1";
    public const string TextGate = "text-gate/1";
    public const string WorkScheduler = "work-slices/1";
    /// <summary>
    /// Both limits are 16 but are separate constants, so either can change without the other.
    /// </summary>
    public const int TreeMemberLimit = 16;
    public const int NodeDegreeLimit = 16;
}

/// <summary>
/// Several names here carry later versions of a base string held by another constant in this class:
/// ArrangementOrder, ArrangementOrderFive and ArrangementOrderSix end in 4, 5 and 6; StageQuality
/// and StageQualitySix end in 5 and 6; LanedRoles and LanedRolesTwo end in 1 and 2.
/// </summary>
public static class FourthProfileIdentity
{
    public const string Profile = "link-compact-lanes/4";
    public const string Checker = "link-compact-lanes/4";
    public const string Prepass = "prepass/4";
    public const string ReturnRoutes = "return-routes/1";
    public const string ThreeWay = "r1c/1";
    public const string ArrangementOrder = "arrangement-order/4";
    /// <summary>
    /// Comb and WorkScheduler share base strings with the third profile's constants but end in 2
    /// instead of 1.
    /// </summary>
    public const string Comb = "comb/2";
    public const string BendLicence = "bend-licence/2";
    public const string Fold = "fold/2";
    public const string FoldReading = "fold-reading/2";
    public const string StageQuality = "stage-quality/5";
    public const string WorkScheduler = "work-slices/2";
    public const string ConservingSlices = "conserving-slices/1";
    public const string SharedExits = "shared-exits/1";
    public const string SizeConvention = "structural/size-classes-ratio-native-text/1";
    public const string KindRatio = "kind-ratio/1";
    public const string RatioGrid = "ratio-grid/1";
    public const string BandLabelSlots = "band-label-slots/1";
    public const string BandStream = "band-stream/1";
    public const string LicensedArrival = "licensed-arrival/1";
    public const string PairWave = "pair-wave/1";
    public const string SameRowReturn = "same-row-return/1";
    public const string ForwardJog = "forward-jog/1";
    public const string BusJoin = "bus-join/1";
    public const string DecisionSplit = "decision-split/1";
    public const string LanedFanIn = "laned-fan-in/1";
    public const string DecisionRoles = "decision-roles/1";
    public const string InLaneSideways = "in-lane-sideways/1";
    public const string LanedRoles = "laned-roles/1";
    public const string LanedRolesTwo = "laned-roles/2";
    public const string ArrangementOrderFive = "arrangement-order/5";
    public const string ArrangementOrderSix = "arrangement-order/6";
    public const string ProcessBusFork = "process-bus-fork/1";
    public const string SharedSides = "shared-sides/1";
    public const string IncomingGroups = "incoming-groups/2";
    public const string SubColumns = "sub-columns/1";
    public const string SinkRows = "sink-rows/1";
    public const string SinkArrival = "sink-arrival/1";
    public const string GridRows = "grid-rows/2";
    public const string LaneNodeCentering = "lane-node-centering/2";
    public const string EqualSpare = "equal-spare-lanes/1";
    public const string ReturnChoice = "return-choice/1";
    public const string ParallelEntries = "parallel-entries/1";
    public const string ParallelBundles = "parallel-bundles/1";
    public const string WorkCeiling = "work-ceiling/3";
    public const string FoldTracks = "fold-tracks/1";
    public const string FamilyPhases = "family-phases/1";
    public const string StructuralTail = "structural-tail/1";
    public const string StructuralShare = "structural-share/1";
    public const string StructuralIsolated = "structural-isolated/1";
    public const string MultiwaySplit = "multiway-split/1";
    public const string MultiwayPartition = "multiway-partition/1";
    public const string MultiwayTracks = "multiway-tracks/1";
    public const string PrivateLabelCentring = "private-label-centring/1";
    public const string MultiwayTransitions = "multiway-transitions/1";
    public const string MultiwayOrder = "multiway-order/1";
    public const string StageQualitySix = "stage-quality/6";
    public const string OpenDegree = "open-degree/1";
    public const string ReturnAssignmentScreen = "return-assignment-screen/1";
    public const string ReturnPlaceScreen = "return-place-screen/1";
    public const string FoldSpanScreen = "fold-span-screen/1";
    public const string DecisionEntrySide = "decision-entry-side/1";
    public const string ForcedBends = "forced-bend/1";
    public const string LaneSides = "lane-sides/1";
    public const string DecisionBends = "decision-bends/1";
    public const string SideSolve = "side-solve/1";
    public const string MergeArrival = "merge-arrival/1";
    public const string ReturnAround = "return-around/1";
    /// <summary>
    /// Holds ForwardJog's base string at version 2, so this constant's name differs from its
    /// string's base.
    /// </summary>
    public const string CrossLaneJogs = "forward-jog/2";
    public const string ReturnJoin = "return-join/1";
    public const string SharedStretch = "shared-stretch/1";
    public const string SidewaysTail = "sideways-tail/1";
    public const string ForwardAround = "forward-around/1";
}

/// <summary>
/// Scope is readable text describing what the profile covers, not a single identifier.
/// </summary>
public static class FifthProfileIdentity
{
    public const string Profile = "link-compact-lanes/5";
    public const string Admission = "slide-obstacles/1";
    public const string Selection = "usable-rectangle/2";
    public const string ObstacleClearance = "obstacle-clearance/1";
    /// <summary>
    /// ObstacleLimit and RectangleRuns are both 8 and independent of each other.
    /// </summary>
    public const int ObstacleLimit = 8;
    public const int RectangleRuns = 8;
    public const string Scope = "link-compact-lanes/5 (partial: slide-obstacles/1 and usable-rectangle/2 over link-compact-lanes/4, node kinds 4, 5 and 17 under document-data-disk/1, loose nodes in outer bands under loose-bands/1)";
    public const string Kinds = "document-data-disk/1";
    public const string Loose = "loose-bands/1";
}

/// <summary>
/// Plain words without a version suffix.
/// </summary>
public static class IncomingConstructions
{
    public const string Bank = "bank";
    public const string SideAligned = "side-aligned";
    public const string Straight = "straight";
    public const string Bent = "bent";
}

/// <summary>
/// Holds one versioned objective name.
/// </summary>
public static class Objectives
{
    public const string RouteLength = "route-length/1";
}
