namespace Torsavan.Layout.Host;

using System;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Model;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Search;

/// <summary>
/// <para>
/// The host gate's result. There are two outcomes: a <see cref="HostDrawing">drawing</see>, or a
/// named refusal. <see cref="Provisional"/> marks a drawing that was cut short by the deadline;
/// <see cref="DeadlineCut"/> marks a refusal whose search was cut.
/// </para>
/// <para>
/// <see cref="Reason"/> is the closed-set refusal — what a host renders; <see cref="Drawing"/> and
/// <see cref="RefusedAt"/> are the engine truth behind it.
/// </para>
/// </summary>
public sealed record HostLayoutResult(
    HostDrawing? Drawing,
    HostRefusalStage? RefusedAt,
    string Code,
    string Detail,
    bool Provisional,
    bool DeadlineCut,
    long Spent,
    TimeSpan Elapsed)
{
    /// <summary>True when a drawing was produced; false on a named refusal.</summary>
    public bool IsDrawn => Drawing != null;

    /// <summary>The closed-set refusal a host renders; null when drawn.</summary>
    public HostRefusalReason? Reason { get; init; }

    /// <summary>The refused node's id when the refusal is per-node; null otherwise.</summary>
    public string? RefusedNodeId { get; init; }
}

/// <summary>The single rejection → host-reason boundary (§8.1 glue).</summary>
public static class HostRefusals
{
    /// <summary>Admission rejection → facts-are-wrong class.</summary>
    public static HostRefusalReason OfAdmission(ScoreRejection rejection) =>
        rejection switch
        {
            ScoreRejection.UnsupportedNodeKind
                or ScoreRejection.OrderingUnknownRelation
                or ScoreRejection.UnsupportedRequestMember
                or ScoreRejection.UnsupportedArrowDirection
                or ScoreRejection.UnsupportedFlowDirection
                or ScoreRejection.UnknownRequestField
                or ScoreRejection.UnsupportedPinKind
                or ScoreRejection.LooseWithoutLanes
                or ScoreRejection.IconModeUnsupported
                or ScoreRejection.LooseNodeWithLane => HostRefusalReason.UnsupportedStructure,
            _ => HostRefusalReason.Internal,
        };

    /// <summary>Structural-search outcome → closed-set reason, mapping the truthful collapse and the cut.</summary>
    public static HostRefusalReason OfSearch(
        StructuralSearchOutcome outcome,
        StructuralOutcome scope,
        bool clockCut,
        bool hasObstacles) =>
        // A tight fit over obstacles is the same condition through either door: the refusal is scoped
        // to the room beside the content.
        hasObstacles && outcome is StructuralSearchOutcome.NoEligibleDrawingInUsableAreas or StructuralSearchOutcome.UsableRectangleTooSmall
            ? HostRefusalReason.NoRoomBesideContent
        : OfUncutSearch(outcome, scope, clockCut, hasObstacles) is var uncut &&
            clockCut && uncut == HostRefusalReason.Internal
            ? HostRefusalReason.TookTooLong
        : uncut;

    /// <summary>The search grade before the clock cut is applied; a search without placement candidates
    /// defers to the scope grade.</summary>
    private static HostRefusalReason OfUncutSearch(
        StructuralSearchOutcome outcome,
        StructuralOutcome scope,
        bool clockCut,
        bool hasObstacles)
    {
        // Every outcome gets an arm here so a new one must be placed deliberately: an unlisted
        // outcome falls to Internal, which OfSearch reports as TookTooLong when the clock was cut
        // and as Internal otherwise. OutOfScope defers to the scope grade, so the same clockCut
        // flag also decides there whether a scope BudgetEnded reads as TookTooLong or
        // NoReadableFit. A proposal ceiling counts as a timeout only when the clock cut the run;
        // otherwise the search ran out of proposals and the answer is NoReadableFit. BudgetEnded
        // is TookTooLong whether or not the clock cut. When called from OfSearch with obstacles
        // present, the NoEligibleDrawingInUsableAreas and UsableRectangleTooSmall arms are never
        // reached, because OfSearch maps them to NoRoomBesideContent first; they grade as
        // NoReadableFit only without obstacles. ObstacleLimitExceeded is only a structural refusal
        // when obstacles were given; without any, that outcome is not explained by the input and
        // grades as Internal.
        return outcome switch
        {
            StructuralSearchOutcome.OutOfScope => OfScope(scope, clockCut),
            StructuralSearchOutcome.ProposalCeilingReached => clockCut
                ? HostRefusalReason.TookTooLong
                : HostRefusalReason.NoReadableFit,
            StructuralSearchOutcome.BudgetEnded => HostRefusalReason.TookTooLong,
            StructuralSearchOutcome.NoEligibleDrawingInDeclaredSearch or StructuralSearchOutcome.MissingMeasurement
                or StructuralSearchOutcome.PrepassSublimitReached or StructuralSearchOutcome.SealingReserveExhausted
                or StructuralSearchOutcome.NoEligibleDrawingInUsableAreas or StructuralSearchOutcome.UsableRectangleTooSmall =>
                HostRefusalReason.NoReadableFit,
            StructuralSearchOutcome.UsableAreaEmpty or StructuralSearchOutcome.UsableRectangleCeilingReached =>
                HostRefusalReason.NoRoomBesideContent,
            StructuralSearchOutcome.ObstacleLimitExceeded => hasObstacles
                ? HostRefusalReason.UnsupportedStructure
                : HostRefusalReason.Internal,
            _ => HostRefusalReason.Internal,
        };
    }

    /// <summary>
    /// The scope grade: which seam the structure must engineer before it draws.
    /// </summary>
    private static HostRefusalReason OfScope(StructuralOutcome scope, bool clockCut) =>
        scope switch
        {
            StructuralOutcome.SharedExitOutsideScope or StructuralOutcome.UnsupportedIrreducibleCycle
                or StructuralOutcome.UnsupportedHeaderSide or StructuralOutcome.UnsupportedShape =>
                HostRefusalReason.UnsupportedStructure,
            StructuralOutcome.NodeExceedsUsableCross or StructuralOutcome.NodeExceedsUsableFlow =>
                HostRefusalReason.NodeTooLarge,
            StructuralOutcome.HardInputNotHonoured => HostRefusalReason.NoRoomBesideContent,
            StructuralOutcome.RequestRefused => HostRefusalReason.NoReadableFit,
            StructuralOutcome.BudgetEnded => clockCut
                ? HostRefusalReason.TookTooLong
                : HostRefusalReason.NoReadableFit,
            _ => HostRefusalReason.Internal,
        };
}
