namespace Torsavan.Layout.Candidate;

/// <summary>
/// Which diagram classes the free profiles enable, independent of sweep order.
/// W5.R16.A admits every current class by default — the empty-sweep floor still
/// holds because hard geometry (order, compaction, obstacles, text, u-turns,
/// links, labels) decides the winner, not which candidate fields exist.
/// Disable a knob for ablation only; add a class as its own branch/revision.
/// Equality is structural, so a knob changes the candidate-space identity.
/// </summary>
public sealed record FreeRules(
    bool DecisionJoins,
    bool CrossLaneReturnLabels,
    bool MultiwaySplits = true,
    bool LabelsAfterRouting = true,
    bool CrossingRepair = true,
    bool SidewaysTail = true,
    bool CutBends = true,
    bool StraightClaims = true,
    bool TightDeparture = true,
    bool RowsPerLane = true,
    bool RowsPerLaneAtEachSize = false,
    bool Ring = true,
    bool RingAtEachSize = false,
    bool PlacementDemands = true,
    bool StartCorners = true,
    bool ReturnsLast = true,
    bool LooseParallelLinks = true,
    bool NewspaperRuns = true,
    bool SameDirectionPass = false,
    bool PlainSideFirst = true,
    bool SideSplits = true,
    bool CheapSweepsFirst = true,
    bool LabelRoom = true,
    bool StackedLanes = false,
    bool LanesWithFlow = false,
    bool CrossLaneReturnFreedom = false,
    bool TextNeedSizing = false,
    bool HeaderYield = false,
    bool DeclaredInset = false,
    bool ReturnYield = false,
    bool MeasuredLabelGrowth = false,
    bool SweepReplacement = false,
    bool ClearanceEight = false,
    bool ReadingFirst = false,
    bool StrictReading = false,
    bool SameDirectionOnward = false,
    bool BendsBeforeCost = false,
    bool SharedTrunks = false,
    bool LinesAgainstFlow = false,
    bool ShortArrival = false,
    bool ReadingKinds = false,
    double TurnAllowance = 1.0,
    bool BranchRowShifts = false,
    bool ThreeMemberTrunks = false,
    bool HoldTrunkTrials = false,
    bool PartedJoins = false,
    bool EndsBeside = false,
    bool StabilitySeed = false,
    bool FlowMirror = false,
    bool JogNudge = false,
    bool Orientation = false,
    bool StraightAgain = false,
    bool ReadingLadder = false,
    bool RunOrder = false,
    bool RunWraps = false,
    bool LadderEndSide = false,
    bool Crossings = false)
{
    // Only the two positional switches are forced on; every other switch keeps its parameter
    // default, so Default is the all-current-classes profile rather than an all-true one.
    public static FreeRules Default { get; } = new(DecisionJoins: true, CrossLaneReturnLabels: true);

// Trials is an init-only member outside the positional list, yet it still counts in the generated
// equality and in with-expressions.
public FreeTrials Trials { get; init; }

public bool Rows { get; init; }

public bool RoomSplits { get; init; }

public bool SeedAllowance { get; init; }

public bool FanOut { get; init; }

/// <summary>
/// Backs the breadth/work share off once this run is this many runs deep. The
/// rung ladders walk the entrance through runs the routes never use; at two
/// there the model's own mark is bent around a crossing no free repair can
/// move, and full breadth walks the ladder for fourteen more minutes. Null
/// keeps the share everywhere.
/// </summary>
public int? OneRunAbove { get; init; }

public bool ThinLaneBorders { get; init; }

public bool HandOffRanks { get; init; }

public bool TightRungs { get; init; }

// Init-only switches default to false, unlike most positional ones, so an unset flag here means
// the behaviour is off.
public bool RowsOnly { get; init; }

public bool WithoutRoom { get; init; }

public bool WithoutCommonRows { get; init; }

public bool SweepReplay { get; init; }

public bool SideSteps { get; init; }

public bool FarBranches { get; init; }
    public bool LaneBus { get; init; }

    /// <summary>
    /// Whose segments price crossings in the placement path. Null keeps the
    /// diagram's own floors — placement with none, ordering with its read —
    /// which concede nothing to a pair the diagration already made for the
    /// eye and so leave the lane bus without its stub tidy. A trial passes
    /// the finished candidate's own read so the two loops judge on the same
    /// segments; placement belongs to the candidate's floor, which is not
    /// this read's caller.
    /// </summary>
    public Torsavan.Layout.Scoring.AdmittedContext? LabelSource { get; init; }

    /// <summary>
    /// Keeps <see cref="LabelSource"/> with the candidate being folded,
    /// whatever the placement context later rewrote it to: one floor for ordering
    /// and placement, so neither judges a costlier crossing the next routing
    /// leaves in the mark. Outside a lane bus it changes nothing.
    /// </summary>
    public FreeRules WithLabelSource(Torsavan.Layout.Scoring.AdmittedContext read)
    {
        // A read with zero or negative lanes is treated like no lane bus at all, which leaves
        // LabelSource at whatever it held before.
        if (!LaneBus || read.LaneCount <= 0)
            return this;
        // Only a lane bus with at least one lane takes the read; otherwise this same instance
        // comes back unchanged, so callers can apply it unconditionally.
        return this with { LabelSource = read };
    }

    // LastResort and Seen take part in structural equality alongside the switches.
    public LaneTrunkLastResort LastResort { get; init; }

    public LaneTrunkSeen Seen { get; init; }

    // The bank is part of equality too; a record compares it by its own Equals, so rule sets
    // sharing switches but holding different banks may not match.
    public WorkBank Bank { get; init; }

    // The observer joins record equality by delegate comparison, so two otherwise identical rule
    // sets with different observers compare unequal.
    public Action<FreeFoldTrace>? Observer { get; init; }

    public bool TrialStubs { get; init; }

    public bool ReturnJoins { get; init; }

    public bool StraightOnTrunks { get; init; }

    public bool SmallJoins { get; init; }
}
