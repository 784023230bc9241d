using System.Collections.Immutable;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// A bound on folding a diagram into tiers. It gives the minimum tier length an enumeration of
/// cuts found, tested against the inner extent of the lane.
/// </summary>
public sealed class FlowBound
{
    internal FlowBound(
        FoldWorkEnd end,
        Dyadic? length,
        Dyadic innerExtent,
        Dyadic gap,
        ImmutableArray<NodeId> path,
        long work)
    {
        // Only Exact lets RulesOutFit be true. Any other end leaves the bound unable to exclude a
        // fit.
        End = end;
        Length = length;
        InnerExtent = innerExtent;
        Gap = gap;
        Path = path;
        Work = work;
    }

    /// <summary>How the enumeration ended; <see cref="FoldWorkEnd.Completed"/> is the only one a reader may rank.</summary>
    public FoldWorkEnd End { get; }

    /// <summary>The minimum tier length the enumeration found, if any.</summary>
    public Dyadic? Length { get; }

    /// <summary>The lane width the bound is tested against.</summary>
    public Dyadic InnerExtent { get; }

    /// <summary>The uniform inter-tier gap.</summary>
    public Dyadic Gap { get; }

    /// <summary>A path that attains <see cref="Length"/>, in split order.</summary>
    public ImmutableArray<NodeId> Path { get; }

    /// <summary>How much work the enumeration did.</summary>
    public long Work { get; }

    /// <summary>
    /// True only when the enumeration ended exactly and the found length exceeds the inner extent.
    /// </summary>
    public bool RulesOutFit => End == FoldWorkEnd.Completed && Length is { } length && length > InnerExtent;
}

/// <summary>
/// A fold with a given tier count and form. It holds the balanced cuts and band bounds that were
/// traced for it, or the reason it was not offered.
/// </summary>
public sealed class FoldK
{
    internal FoldK(
        FoldForm form,
        int k,
        KNotOfferedReason? notOffered,
        ImmutableArray<int> balancedCuts,
        ImmutableArray<Dyadic> bandBounds,
        int? exceedingSegment)
    {
        // Offered is derived from NotOffered, so the reason being null is the single source of
        // whether the fold was offered.
        Form = form;
        K = k;
        NotOffered = notOffered;
        BalancedCuts = balancedCuts;
        BandBounds = bandBounds;
        ExceedingSegment = exceedingSegment;
    }

    /// <summary>The fold form.</summary>
    public FoldForm Form { get; }

    /// <summary>The fold's tier count.</summary>
    public int K { get; }

    /// <summary>True when the fold was offered, that is, when <see cref="NotOffered"/> is null.</summary>
    public bool Offered => NotOffered is null;

    /// <summary>Why the fold was not offered; null when it was.</summary>
    public KNotOfferedReason? NotOffered { get; }

    /// <summary>
    /// The positions in the canonical order after which the segments are cut.
    /// </summary>
    public ImmutableArray<int> BalancedCuts { get; }

    /// <summary>
    /// The interior bounds of the segment bands.
    /// </summary>
    public ImmutableArray<Dyadic> BandBounds { get; }

    /// <summary>
    /// The segment that exceeded its bound, if any.
    /// </summary>
    public int? ExceedingSegment { get; }
}

/// <summary>
/// One proposed fold: its tier count, cut positions, form, the origin of the order the cuts are
/// read from, its band bounds, whether the bound rules it out, and its laid-out plan.
/// </summary>
public sealed class FoldProposal
{
    internal FoldProposal(int k, ImmutableArray<int> cuts, FoldForm form, string origin,
        ImmutableArray<Dyadic> bandBounds, bool boundRulesOut, FoldPlan plan)
    {
        K = k;
        Cuts = cuts;
        Form = form;
        Origin = origin;
        BandBounds = bandBounds;
        BoundRulesOut = boundRulesOut;
        Plan = plan;
    }

    /// <summary>The fold's tier count, as in <see cref="FoldK.K"/>.</summary>
    public int K { get; }

    /// <summary>The cut positions, in split order.</summary>
    public ImmutableArray<int> Cuts { get; }

    /// <summary>The fold form the cuts belong to.</summary>
    public FoldForm Form { get; }

    /// <summary>
    /// The canonical order the cut positions are read from, and how that order was obtained.
    /// </summary>
    public string Origin { get; }

    /// <summary>The band bounds of the proposal's segments.</summary>
    public ImmutableArray<Dyadic> BandBounds { get; }

    /// <summary>
    /// True when the proposal's bound rules out a fit.
    /// </summary>
    public bool BoundRulesOut { get; }

    /// <summary>The laid-out image of applying <see cref="Cuts"/>.</summary>
    public FoldPlan Plan { get; }
}

/// <summary>
/// The result of proposing folds. It lists the per-K candidate cuts and band bounds, the proposals,
/// and the values the run was measured against. The run does not rank or choose among them.
/// </summary>
public sealed class FoldProposals
{
    public const string Rule = "fold-proposal-v1";
    /// <summary>
    /// This text states the limit of the rule. Proposals are contiguous splits of one Kahn order
    /// only, so the absence of a proposal does not show that no fold exists.
    /// </summary>
    public const string Limit = "fold-proposal-v1 offers only splits of the canonical Kahn order into " +
        "contiguous non-empty segments; a legal cut that is not contiguous in that order is never offered, " +
        "and the rule makes no claim to completeness";

    internal FoldProposals(FoldProposalStatus status, ImmutableArray<NodeId> order, Dyadic innerExtent, Dyadic gap,
        int? kLoNewspaper, int? kLoSerpentine, ImmutableArray<FoldK> ks, ImmutableArray<FoldProposal> plans,
        FoldGlobalBound? global, string detail, long work)
    {
        // The result only reports findings, and picking a proposal is left to the consumer.
        Status = status;
        Order = order;
        InnerExtent = innerExtent;
        Gap = gap;
        KLoNewspaper = kLoNewspaper;
        KLoSerpentine = kLoSerpentine;
        Ks = ks;
        Plans = plans;
        Global = global;
        Detail = detail;
        Work = work;
    }

    /// <summary>
    /// How the run ended; a consumer switches on this.
    /// </summary>
    public FoldProposalStatus Status { get; }

    /// <summary>The canonical order the cuts are read from.</summary>
    public ImmutableArray<NodeId> Order { get; }

    /// <summary>The inner extent the bounds are compared against.</summary>
    public Dyadic InnerExtent { get; }

    /// <summary>The uniform inter-tier gap.</summary>
    public Dyadic Gap { get; }

    /// <summary>Lowest K recorded for the newspaper form, or null.</summary>
    public int? KLoNewspaper { get; }

    /// <summary>Lowest K recorded for the serpentine form, or null.</summary>
    public int? KLoSerpentine { get; }

    /// <summary>The lowest K recorded for the given form.</summary>
    public int? KLoOf(FoldForm form) => form == FoldForm.Serpentine ? KLoSerpentine : KLoNewspaper;

    /// <summary>One entry per K the run examined.</summary>
    public ImmutableArray<FoldK> Ks { get; }

    /// <summary>The proposals the run produced.</summary>
    public ImmutableArray<FoldProposal> Plans { get; }

    /// <summary>The global bound of the run, if any.</summary>
    public FoldGlobalBound? Global { get; }

    /// <summary>Describes how the run ended.</summary>
    public string Detail { get; }

    /// <summary>Budget units charged by this beat alone, for the caller to account.</summary>
    public long Work { get; }
}
