using Torsavan.Layout.Candidate;
using Torsavan.Layout.Validation;

namespace Torsavan.Layout.Search;

/// <summary>
/// The options of a structural layout run (<see cref="StructuralLayout.Run"/>): the profile, the
/// router, the size provider (the host's text fit, synthetic sizes or native records), the node
/// sizing, the work bank and the grid carry, and the switches that turn a stage or rule on
/// (<c>With*</c>) or leave a default one out (<c>Without*</c>, the comparison controls).
/// </summary>
public sealed record StructuralOptions
{
    public static StructuralOptions Default { get; } = new();

    /// <summary>The structural profile the run searches under.</summary>
    public string Profile { get; init; } = StructuralProducer.Profile;

    /// <summary>How the router takes part; never null (<see cref="RouterOptions.Off"/>).</summary>
    public RouterOptions Router { get; init; } = RouterOptions.Off;

    /// <summary>The rule relaxations the drawings are evaluated under.</summary>
    public RuleRelaxations Relaxations { get; init; } = RuleRelaxations.None;

    /// <summary>The host's measured text fit (link-compact-lanes/5 only); first in precedence.</summary>
    public HostMeasuredNeedProvider? HostSizes { get; init; }

    /// <summary>Synthetic sizes (link-compact-lanes/3, /4 and /5's inner /4).</summary>
    public ISyntheticSizeProvider? SyntheticSizes { get; init; }

    /// <summary>Native records through the measurement provider.</summary>
    public NativeSizeProvider? NativeSizes { get; init; }

    /// <summary>The node sizing selected beyond none (text-box/1), or null for the profile's own.</summary>
    public string? NodeSizing { get; init; }

    /// <summary>The work bank the run's probes charge; a fresh one when null.</summary>
    public WorkBank? Bank { get; init; }

    /// <summary>What the grid stages carry from one rung of the uniform-scale ladder to the next.</summary>
    internal GridCarry? Carry { get; init; }

    /// <summary>A diagnostic forced slot: the structural stages build this slot alone.</summary>
    public ProposalSlot? DiagnosticSlot { get; init; }

    /// <summary>The loose family the run retries with (loose-bands/2 by default under /5).</summary>
    public string? LooseFamily { get; init; }

    /// <summary>The work schedule: work-slices/2 unless work-slices/1 is named.</summary>
    public string WorkSchedule { get; init; } = "work-slices/2";

    /// <summary>The free placement's share of W when it runs first: W / this (0 for none).</summary>
    public long FreeLadderFirst { get; init; } = 8;

    /// <summary>The percent of W the uniform-scale search spends at the request's own size.</summary>
    public long UniformScaleStrictShare { get; init; } = 50;

    /// <summary>The bends a reading turn may cost (1 by default).</summary>
    public int ReadingTurnAllowance { get; init; } = 1;
    public bool ConservingSlices { get; init; }
    public bool ExistingFamiliesOnly { get; init; }
    public bool GridNogoodShadow { get; init; }
    public bool IsolatedStructural { get; init; }
    public bool RegionLanes { get; init; }
    public bool RequireZeroImbalance { get; init; }
    public bool SpanBoundShadow { get; init; }
    public bool StageQualityFive { get; init; }
    public bool WithBranchBends { get; init; }
    public bool WithClassFloors { get; init; }
    public bool WithClearanceEight { get; init; }
    public bool WithLinesAgainstFlow { get; init; }
    public bool WithSpanBound { get; init; }
    public bool WithFarBranches { get; init; }
    public bool WithLaneBus { get; init; }
    public bool WithoutCrossLaneJogs { get; init; }
    public bool WithoutDecisionBends { get; init; }
    public bool WithoutDecisionEntrySide { get; init; }
    public bool WithoutDecisionReturnLabels { get; init; }
    public bool WithoutEmptyFrame { get; init; }
    public bool WithoutFoldSpanScreen { get; init; }
    public bool WithoutForcedBends { get; init; }
    public bool WithoutForwardAround { get; init; }
    public bool WithoutGridCarry { get; init; }
    public bool WithoutGridNogoods { get; init; }
    public bool WithoutLanePoolBound { get; init; }
    public bool WithoutLaneReorientation { get; init; }
    public bool WithoutLaneSerpentine { get; init; }
    public bool WithoutLaneSides { get; init; }
    public bool WithoutLanedFold { get; init; }
    public bool WithoutLanedJogs { get; init; }
    public bool WithoutLanedStacks { get; init; }
    public bool WithoutLooseBandsTwo { get; init; }
    public bool WithoutLooseClearanceScreen { get; init; }
    public bool WithoutMergeArrival { get; init; }
    public bool WithoutOffCentreLanes { get; init; }
    public bool WithoutOrientation { get; init; }
    public bool WithoutProbeMemo { get; init; }
    public bool WithoutProcessReturnLabels { get; init; }
    public bool WithoutReadingDirection { get; init; }
    public bool WithoutReadingKinds { get; init; }
    public bool WithoutReferenceCandidate { get; init; }
    public bool WithoutRegionLadderRoles { get; init; }
    public bool WithoutRegionRefusalScope { get; init; }
    public bool WithoutRegionReturnPairs { get; init; }
    public bool WithoutRegionRoles { get; init; }
    public bool WithoutRegionSideEntry { get; init; }
    public bool WithoutRegionSplitAcross { get; init; }
    public bool WithoutRelaxedFree { get; init; }
    public bool WithoutReturnAround { get; init; }
    public bool WithoutReturnAssignmentScreen { get; init; }
    public bool WithoutReturnJoin { get; init; }
    public bool WithoutReturnPlaceScreen { get; init; }
    public bool WithoutRouteTerms { get; init; }
    public bool WithoutSharedStretches { get; init; }
    public bool WithoutSidewaysTail { get; init; }
    public bool WithoutStrictReading { get; init; }
    public bool WithoutStructuralFrontier { get; init; }
    public bool WithoutTextBoxSizing { get; init; }
    public bool WithoutUniformScale { get; init; }
}
