/*
 * Lays out a request by first trying it at its own size and then stepping down a ladder of uniform
 * scales, keeping the first scaled drawing that validates again on the request's canvas. Search
 * splits one budget between an optional free-placement stage, a strict unscaled attempt and the
 * ladder rungs, and passes whichever result it ends with through FreePlacementStage. A GridCarry
 * shared through the options starts out recording, then replays its recorded sets in order on each
 * rung. ReturnRank orders candidates lexically, UnitMeter turns a refused charge into an
 * exception, and two frozen sets hold failure-kind names.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Globalization;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Measurement;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;
using Torsavan.Layout.Validation;

namespace Torsavan.Layout.Search;

internal static partial class ThirdProfileSearch
{
	/// <summary>
	/// Each Charge passes the units to the callback, and a false answer throws Ended, so
	/// measurement unwinds at once instead of carrying on past a refused charge.
	/// </summary>
	private sealed class UnitMeter(Func<long, bool> charge) : IMeasurementMeter
	{
		public void Charge(long units)
		{
			if (!charge(units))
			{
				throw new Ended();
			}
		}
		public sealed class Ended : Exception;
	}
}

/// <summary>
/// Immutable ranking key for a candidate; a lower value is better in every field, and fields are
/// compared in declaration order.
/// </summary>
internal readonly struct ReturnRank
{
	public ReturnRank(int @class, int crossings, int bends, int visits, Dyadic length)
	{
		Class = @class;
		Crossings = crossings;
		Bends = bends;
		Visits = visits;
		Length = length;
	}

	public int Class { get; }

	public int Crossings { get; }

	public int Bends { get; }

	public int Visits { get; }

	public Dyadic Length { get; }

	/// <summary>Full tie-break: class, then crossings, then bends, then leftover visits, then length.</summary>
	public static int Compare(ReturnRank a, ReturnRank b)
	{
		int c = a.Class.CompareTo(b.Class);
		if (c == 0)
		{
			c = a.Crossings.CompareTo(b.Crossings);
		}

		if (c == 0)
		{
			c = a.Bends.CompareTo(b.Bends);
		}

		if (c == 0)
		{
			c = a.Visits.CompareTo(b.Visits);
		}

		if (c == 0)
		{
			c = a.Length.CompareTo(b.Length);
		}

		return c;
	}

	/// <summary>Lowest rank wins, first candidate wins an exact tie.</summary>
	public static int Choose(IReadOnlyList<ReturnRank> ranks)
	{
		// Starts at index 0 and moves only on a strictly lower rank, so the earliest of equal
		// candidates stays chosen; an empty list still returns 0, with no entry behind it.
		int best = 0;
		for (int i = 1; i < ranks.Count; i++)
		{
			if (Compare(ranks[i], ranks[best]) < 0)
			{
				best = i;
			}
		}

		return best;
	}
}

internal static class UniformScaleSearch
{
	public static StructuralLayoutResult Search(AdmittedContext context, long budget, System.Threading.CancellationToken token, LayoutPolicy policy, StructuralOptions opt, ISizeProvider provider)
	{
		// Ladder runs use this shifted, obstacle-aware context, while the strict unscaled attempt
		// below receives the original context.
		AdmittedContext admitted = context.UnderSizeOrigin().UnderSlideObstacles();
		ImmutableArray<UniformScale> ladder = admitted.LabelBoundScales();
		// With no scales, a diagnostic slot or no budget, the ladder is skipped: one full-budget
		// search, then the free-placement and inside-rectangle stages.
		if (ladder.IsEmpty || opt.DiagnosticSlot is not null || budget <= 0)
		{
			return InsideRectangleSearch.After(FreePlacementStage.After(FifthProfileSearch.Search(context, budget, token, policy, opt, provider, hench: false, bests: null), admitted, Math.Min(budget, 48000000L), token, opt, provider, progress: null), admitted, budget, token, policy, opt, provider);
		}

		// Every later share comes out of this ceiling, e.g. a budget of 100,000,000 gives a cap of
		// 48,000,000.
		long cap = Math.Min(budget, 48000000L);
		bool freeLayer = FreePlacementStage.InScope(admitted, opt, provider);
		bool recorded = opt.FreeLadderFirst > 0;
		// With a cap of 48,000,000, no recorded ladder gives 750,000; FreeLadderFirst of 1 is
		// raised to 2 and gives 24,000,000.
		long freeCeiling = cap / (recorded ? Math.Max(2, opt.FreeLadderFirst) : 64);
		FreeProgress? freeProgress = freeLayer ? FreePlacementStage.First(admitted, freeCeiling, token, opt, provider, recorded) : null;
		UniformScaleSearch.GridEntry.Value?.Invoke(admitted, freeProgress);
		// Whatever the free stage keeps is taken off the ladder's working budget.
		long rung0 = cap - FreePlacementStage.Kept(freeProgress, freeCeiling);
		// The share is clamped to 1–100 percent and the result is never below 1; e.g. rung0 of
		// 40,000,000 at 25 gives 10,000,000.
		long strictBudget = Math.Max(1, rung0 * Math.Clamp(opt.UniformScaleStrictShare, 1, 100) / 100);
		// A fresh carry is not yet applying, so the unscaled run fills it with its sets before the
		// ladder replays them.
		GridCarry? gridCarry = opt.WithoutGridCarry ? null : new GridCarry();
		StructuralOptions gridOptions = gridCarry is null ? opt : opt with { Carry = gridCarry };
		StructuralLayoutResult unscaled = FifthProfileSearch.Search(context, strictBudget, token, policy, gridOptions, provider, hench: false, bests: null);
		if (unscaled.Materialized is not null)
		{
			return FreePlacementStage.Ranked(unscaled, admitted, cap, token, opt, provider, freeProgress);
		}

		// When cancelled, a run that did not use up rung0 is marked through Stopped() before the
		// free stage sees it.
		if (token.IsCancellationRequested)
		{
			return FreePlacementStage.After(unscaled.Spent < rung0 ? unscaled.Stopped() : unscaled, admitted, cap, token, opt, provider, freeProgress);
		}

		long spent = unscaled.Spent;
		// Collects one tally per tried rung; they end up in the result's detail text.
		List<string> lead = [];
		(StructuralLayoutResult Scaled, MaterializedDrawing Drawing, ValidatedDrawing Validated, AdmittedContext AtCanvas, UniformScale Scale)? refined = null;
		bool limited = false;
		int shown = 0;
		while (shown < ladder.Length && !token.IsCancellationRequested && spent < rung0)
		{
			UniformScale scale = ladder[shown];
			// The last rung gets everything left only when no free layer follows; otherwise each
			// rung takes half the remainder, e.g. 40,000,000 minus 10,000,000 spent gives
			// 15,000,000.
			long share = shown == ladder.Length - 1 && !freeLayer ? rung0 - spent : (rung0 - spent) / 2;
			// Rewinds the carry so this rung replays the unscaled run's sets from the first one.
			gridCarry?.Begin(applying: true);
			StructuralLayoutResult shrunk = FifthProfileSearch.Search(admitted.UnderUniformScale(scale), share, token, policy, gridOptions, provider, hench: false, bests: null);
			limited |= shrunk.StoppedByToken;
			spent += shrunk.Spent;
			string tally = $"shrink {scale.Text} under {shares(share)}: {shrunk.Outcome}, work {shares(shrunk.Spent)}";
			MaterializedDrawing? materialized = shrunk.Materialized;
			// The drawing was found in the scaled context, so it is scaled by the same rung before
			// being checked at full size.
			MaterializedDrawing? uscaled = materialized is null ? null : UniformScaleDrawing.Scale(materialized, scale);
			ValidatedDrawing? accepted = null;
			// Maps the run's drawing context onto the request's canvas; without it the scaled
			// drawing is not validated.
			AdmittedContext? atCanvas = shrunk.DrawingContext?.AtCanvasOf(admitted);
			if (uscaled is not null && atCanvas is not null)
			{
				// The scaled run promises its own checker (link-compact-lanes/4+structural/1):
				// admit only under the capability the run was built for — never widened.
				ValidationCapability need = shrunk.Envelope?.Checker == "link-compact-lanes/4+structural/1"
					? ValidationCapability.LinkCompactLanes4Structural
					: ValidationCapability.LinkCompactLanes4;
				// A missing drawing falls back to the V45R9 convention.
				DrawingConvention convention = shrunk.Drawing?.ConventionKind ?? DrawingConvention.V45R9;
				ValidationOutcome repeated = AdomainValidator.Validate(atCanvas, uscaled.GeometryJson, shrunk.DepartureLength, convention, need, opt.Relaxations, 1099511627776L, token);
				// Validation work counts against the ladder whether it succeeded or failed.
				spent += repeated.Validated?.Spent ?? repeated.Failure!.Spent;
				limited |= repeated.Failure?.Kind == FailureKind.Cancelled;
				accepted = repeated.Validated;
				tally += accepted is null ? $", the scaled drawing refused: {repeated.Failure}" : ", scaled and validated on the request";
			}

			// The first accepted rung ends the loop, so larger ladder entries earlier in order win
			// over later ones.
			lead.Add(tally);
			if (accepted is not null)
			{
				refined = (shrunk, uscaled!, accepted, atCanvas!, scale);
				break;
			}

			shown++;
		}

		// Flags a cancellation that cut the ladder short while rungs and budget were still left.
		limited |= refined is null && shown < ladder.Length && spent < rung0 && token.IsCancellationRequested;
		string summary = $"uniform-scale/1: W {shares(rung0)} over the ladder; no drawing at the request's size under {shares(strictBudget)} ({unscaled.Outcome}, work {shares(unscaled.Spent)}); " + string.Join("; ", lead);
		// The deconstruction binds the shrunk run as unscaled0; when nothing was accepted, the
		// unscaled result is returned with the summary appended and the total spent.
		if (refined is not (var (unscaled0, uniform, uniformValidated, uniformContext, drawn)))
		{
			return FreePlacementStage.After(new StructuralLayoutResult
			{
				Scope = unscaled.Scope,
				Outcome = unscaled.Outcome,
				Detail = $"{unscaled.Detail}; {summary}",
				DrawingContext = unscaled.DrawingContext,
				Proposals = unscaled.Proposals,
				ProposalsBuilt = unscaled.ProposalsBuilt,
				ProposalsRejectedCheaply = unscaled.ProposalsRejectedCheaply,
				CandidatesSolvedAndValidated = unscaled.CandidatesSolvedAndValidated,
				ElapsedTicks = unscaled.ElapsedTicks,
				Spent = spent,
				Provisional = unscaled.Provisional,
				Coverage = unscaled.Coverage,
				Units = unscaled.Units,
				Prepass = unscaled.Prepass,
				FamilyPhases = unscaled.FamilyPhases,
				UsableArea = unscaled.UsableArea,
				LaneReading = unscaled.LaneReading,
				ReturnLabels = unscaled.ReturnLabels,
				LooseTwo = unscaled.LooseTwo,
				Fingerprint = unscaled.Fingerprint,
				Diagnostic = unscaled.Diagnostic,
				RouterSummary = unscaled.RouterSummary,
				RouterRuns = unscaled.RouterRuns,
				StoppedByToken = limited || unscaled.StoppedByToken
			}, admitted, cap, token, opt, provider, freeProgress);
		}

		// Mostly the shrunk run's fields, but with the scaled drawing and canvas context, elapsed
		// time summed over the unscaled and shrunk runs, and the scale's text recorded.
		return FreePlacementStage.Ranked(new StructuralLayoutResult
		{
			Scope = unscaled0.Scope,
			Outcome = unscaled0.Outcome,
			Detail = $"{summary}; drawn at the shrink {drawn.Text}; {unscaled0.Detail}",
			Drawing = uniformValidated,
			Materialized = uniform,
			Vector = unscaled0.Vector,
			Envelope = unscaled0.Envelope,
			DrawingContext = uniformContext,
			Winner = unscaled0.Winner,
			DepartureLength = unscaled0.DepartureLength,
			Crossings = unscaled0.Crossings,
			Proposals = unscaled0.Proposals,
			ProposalsBuilt = unscaled0.ProposalsBuilt,
			ProposalsRejectedCheaply = unscaled0.ProposalsRejectedCheaply,
			CandidatesSolvedAndValidated = unscaled0.CandidatesSolvedAndValidated,
			FirstEligibleTicks = unscaled0.FirstEligibleTicks,
			ElapsedTicks = unscaled.ElapsedTicks + unscaled0.ElapsedTicks,
			Spent = spent,
			Imbalance = unscaled0.Imbalance,
			Provisional = unscaled0.Provisional,
			Coverage = unscaled0.Coverage,
			Units = unscaled0.Units,
			Prepass = unscaled0.Prepass,
			FamilyPhases = unscaled0.FamilyPhases,
			UsableArea = unscaled0.UsableArea,
			LaneReading = unscaled0.LaneReading,
			ReturnLabels = unscaled0.ReturnLabels,
			LooseTwo = unscaled0.LooseTwo,
			Fingerprint = unscaled0.Fingerprint,
			DrawingIdentity = unscaled0.Fingerprint?.DrawingIdentity(uniformValidated),
			Diagnostic = unscaled0.Diagnostic,
			Router = unscaled0.Router,
			RouterSession = unscaled0.RouterSession,
			RouterSummary = unscaled0.RouterSummary,
			RouterRuns = unscaled0.RouterRuns,
			UniformScale = drawn.Text,
			StoppedByToken = limited
		}, admitted, cap, token, opt, provider, freeProgress);
	}

	/// <summary>
	/// Invariant formatting keeps budget figures in the detail text the same under any culture.
	/// </summary>
	private static string shares(long value) => value.ToString(CultureInfo.InvariantCulture);


	/// <summary>
	/// Per-flow hook called once the free stage has run, before the unscaled attempt; null by
	/// default, so nothing is invoked.
	/// </summary>
	internal static readonly AsyncLocal<Action<AdmittedContext, FreeProgress?>?> GridEntry = new();
}

/// <summary>
/// Records one set of (From, Enter) pairs per Next call while not applying, then hands the same
/// sets back in the same order after Begin(applying: true).
/// </summary>
internal sealed class GridCarry
{
	public const string Version = "grid-carry/1";

	private readonly List<HashSet<(int From, int Enter)>> _runs = [];

	/// <summary>
	/// Replay cursor into _runs, reset by each Begin.
	/// </summary>
	private int _next;

	public bool Applying { get; private set; }

	public void Begin(bool applying)
	{
		this.Applying = applying;
		this._next = 0;
	}

	public HashSet<(int From, int Enter)> Next()
	{
		if (!Applying)
		{
			HashSet<(int From, int Enter)> recorded = [];
			_runs.Add(recorded);
			return recorded;
		}

		// Past the last recorded set, a fresh empty set is returned and is not stored.
		return _next < _runs.Count ? _runs[_next++] : [];
	}

	/// <summary>
	/// Ordinal comparison, so names match only with exact case.
	/// </summary>
	public static readonly FrozenSet<string> Structural = new[]
	{
		"PlaceConflict", "ReturnAssignmentConflict", "ReturnAssignmentUnplaceable", "ReturnPlaceHeld", "Duplicate",
		"GridRowConflict", "SideSolveSlot", "RelativeGeometryInconsistent", "OverlappingColumnRegionsOutOfScope",
		"NestedSplitMergeOutOfScope", "UnsupportedEdgeShape", "SameRowReturnOutsideFamily", "RegionRoleOutsideFamily",
		"UnsupportedReturnLabel", "RegionPlaceOccupied", "IncomingSiteOccupied", "ScopedPlaceAlternativesExhausted",
		"ThreeWayReturnOutsideFamily", "ReturnPassesThreeWayOutOfScope", "ColumnOrderUndetermined",
		"ReturnCorridorsInterleave", "RegionSideEntryHeld", "SharedTargetOutsideFamily", "RegionChoiceNotOffered",
		"MultiwayPlaceConflict", "SinkArrivalOutsideFamily", "SinkArrivalNotAgainstBand", "NoSinkArrival",
		"SinkArrivalDirectionsShared", "TreePlacesExhausted", "ProfileMismatch", "PlaceAlternativeOutOfRange",
		"ReturnAlternativeOutOfRange", "ArrangementOutOfRange", "ReturnSideBlocked", "ClearanceContradiction",
		"PlaceSurveyIncomplete",
	}.ToFrozenSet(StringComparer.Ordinal);
}

/// <summary>
/// Every name here also appears in GridCarry.Structural.
/// </summary>
internal static class GridNogoods
{
	public const string Version = "grid-nogood/1";
	public static readonly FrozenSet<string> Proven = new[]
	{
		"PlaceConflict", "ReturnAssignmentUnplaceable", "GridRowConflict", "NestedSplitMergeOutOfScope",
		"SideSolveSlot", "PlaceSurveyIncomplete", "ThreeWayReturnOutsideFamily", "UnsupportedEdgeShape",
		"SameRowReturnOutsideFamily", "UnsupportedReturnLabel", "IncomingSiteOccupied", "MultiwayPlaceConflict",
		"SinkArrivalOutsideFamily", "ReturnPassesThreeWayOutOfScope", "ColumnOrderUndetermined",
		"SharedTargetOutsideFamily", "TreePlacesExhausted"
	}.ToFrozenSet(StringComparer.Ordinal);
}
