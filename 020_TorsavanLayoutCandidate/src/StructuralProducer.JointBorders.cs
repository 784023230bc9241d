using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Torsavan.Layout.Solver;
using L = Torsavan.Layout.Model.Identity.LaneId;
using N = Torsavan.Layout.Model.Identity.NodeId;
using R = (Torsavan.Layout.Model.Identity.NodeId Root, System.Collections.Immutable.ImmutableArray<Torsavan.Layout.Model.Identity.EdgeId> Edges);

namespace Torsavan.Layout.Candidate;

/// <summary>
/// The proposal source for the structural candidate families.
/// </summary>
public static partial class StructuralProducer
{
	/// <summary>
	/// A fork within one lane's own jurisdiction (process-bus-fork/1): a process root whose
	/// out-branches leave its lane is refused when two of them drop into the same other
	/// lane, because the laned construction gives each target outside the root's lane its
	/// own lane's track. Returns the refused roots and the refusal, null when none is refused.
	/// </summary>
	internal static (HashSet<N> Entered, string? Unsupported) ForkLanedUnsupported(DomainRequest req,
		IReadOnlyList<R> roots, Action? step)
	{
		var entered = new HashSet<N>();
		var lanes = req.Lanes;
		// With no lanes or no roots nothing can clash, so the result is an empty set and no
		// refusal.
		if (lanes.Length == 0 || roots.Count == 0) return (entered, null);
		var index = new Dictionary<L, int>();
		// A node with no lane maps to -1, so all laneless nodes fall into one shared bucket. A
		// root without a lane and a laneless target count as the same lane.
		int LaneOf(N v) => req.Node(v).Lane is { } l2 ? index[l2] : -1;
		for (var i = 0; i < lanes.Length; i++) { step?.Invoke(); index[lanes[i].Id] = i; }
		var notes = new List<string>();
		foreach (var (root, edges) in roots)
		{
			var at = LaneOf(root);
			var toLane = new Dictionary<int, Model.Identity.EdgeId>();
			foreach (var e in edges)
			{
				step?.Invoke();
				var to = LaneOf(req.Edge(e).To);
				// Branches that stay in the root's own lane are never counted, so any number of
				// them is allowed.
				if (to == at) continue;
				if (toLane.TryGetValue(to, out var held))
				{
					entered.Add(root);
					notes.Add($"{root.Value}: {held.Value} and {e.Value} both drop into lane " +
						$"{lanes[to].Id.Value}");
					// One clash is enough to refuse a root, so only the first pair found is named
					// in the notes.
					break;
				}
				// Only the first edge into each lane is kept, and it is the one named as held when
				// a later edge clashes.
				toLane[to] = e;
			}
		}
		return (entered, entered.Count == 0 ? null
			: "process-bus-fork/1 not offered at " + Inv.S(entered.Count) + " root(s) " +
				"(ProcessForkCompositionUnsupported): " + string.Join("; ", notes) +
				"; the laned construction gives each target outside the root's lane its own " +
				"lane's track, a limit of this family, not evaluated geometrically and not a " +
				"claim that no layout exists");
	}

	public static bool IsKnownProfile(string profile) => profile == Profile || profile == ProfileV2
		|| profile == "link-compact-lanes/3" || profile == "link-compact-lanes/4";

	public static string PolicyOf(string profile) => ProposalFamilies.Structural + ";" + profile;

	public static string CheckerOf(string profile) => profile switch
	{
		ProfileV2 => ProfileV2,
		"link-compact-lanes/3" => "link-compact-lanes/3",
		"link-compact-lanes/4" => "link-compact-lanes/4",
		_ => Profile,
	};

	/// <summary>
	/// The outcome of <see cref="JointBorders"/>: a refusal (Outcome and Detail), or the
	/// translation's feasible range, the chosen translation, whether it was clamped into that
	/// range, and the solved lane borders.
	/// </summary>
	public readonly record struct BorderSolution(string? Outcome, string Detail, Dyadic Low,
		Dyadic High, Dyadic Translation, bool ClampFired, ImmutableArray<Dyadic> Values);

	/// <summary>
	/// A node held inside its lane's borders at an inset: "ContainedLow(key)" ties its low
	/// border, "ContainedHigh(key)" its high border, to the run's translation.
	/// </summary>
	public readonly record struct BorderItem(uint Lane, string Id, Dyadic Low, Dyadic High, Dyadic Inset);

	/// <summary>
	/// Places a compact run's lane borders together: the pool's ends, each lane's header
	/// minimum and each node's containment in its lane, with one translation for the run.
	/// The translation is taken as <paramref name="tCentred"/> clamped into its feasible
	/// range, and the borders are solved again with it fixed. Work is charged to
	/// <paramref name="b"/>.
	/// </summary>
	public static BorderSolution JointBorders(Dyadic poolLow, Dyadic poolHigh,
		IReadOnlyList<Dyadic> headerMinima, IReadOnlyList<BorderItem> items,
		Dyadic tCentred, StageBudget b)
	{
		ConstraintProvenance<string, string> W(string rule, string key) =>
			new(rule, [key], false);
		BorderSolution Fail(string outcome, string detail) => new(outcome, detail, Zero, Zero,
			Zero, false, ImmutableArray<Dyadic>.Empty);
		ArgumentNullException.ThrowIfNull(headerMinima);
		ArgumentNullException.ThrowIfNull(items);
		ArgumentNullException.ThrowIfNull(b);
		var lanes = headerMinima.Count;
		var solverBase = new DifferenceSystem<string, string>("O", StringComparer.Ordinal);
		var origin = solverBase.Origin;
		// There are lanes + 1 borders: border i is lane i's low edge and border i + 1 is its high
		// edge, with b0 and b[lanes] pinned to the pool's ends.
		var boundary = new Variable[lanes + 1];
		for (var i = 0; i <= lanes; i++) boundary[i] = solverBase.AddVariable("b" + Inv.S(i));
		var translation = solverBase.AddVariable("t");
		solverBase.AddEquality(origin, boundary[0], poolLow, W("PoolEnd", "b0"));
		solverBase.AddEquality(origin, boundary[lanes], poolHigh, W("PoolEnd", "b" + Inv.S(lanes)));
		for (var lane = 0; lane < lanes; lane++)
		{
			b.Step();
			// The header minimum is the least width from a lane's low border to its high border,
			// so the borders cannot cross when every minimum is nonnegative.
			solverBase.AddConstraint(boundary[lane], boundary[lane + 1], headerMinima[lane], W("HeaderMinimum", "lane" + Inv.S(lane)));
			// Items whose Lane is not below the lane count never match this filter, so they add no
			// containment constraint and are not reported.
			foreach (var it in items.Where(it => it.Lane == lane))
			{
				b.Step();
				// This constraint ties the lane's low border to the translation with weight Inset
				// minus Low. The item's Low, shifted by t, therefore stays at least Inset inside
				// that border.
				solverBase.AddConstraint(boundary[lane], translation, Add(it.Inset, -it.Low),
					W("ContainedLow", it.Id));
				// This mirrors the low bound. High plus Inset, shifted by t, must stay at or below
				// the lane's next border.
				solverBase.AddConstraint(translation, boundary[lane + 1], Add(it.High, it.Inset),
					W("ContainedHigh", it.Id));
			}
		}
		// At least one unit of work is always offered, even when the budget is spent, so the
		// solver can still report rather than being handed a zero slot.
		var slot = Math.Max(1L, b.Remaining);
		var baseOutcome = solverBase.Solve(slot, b.Cancellation);
		// The charge is capped at what remains, so overspending by the solver never drives the
		// budget below zero here.
		b.Charge(Math.Min(baseOutcome.WorkSpent, b.Remaining));
		if (baseOutcome is Conflict<string, string> baseConflict)
			return Fail("LaneBordersInfeasible", "cycle of weight " + baseConflict.TotalWeight + ": " +
				string.Join(" ; ", baseConflict.Walk.Select(w =>
					w.Provenance.Rule + "(" + string.Join(",", w.Provenance.Keys) + ")")));
		// Any outcome that is neither a conflict nor a solution is treated as a stopped solve.
		// Poll lets the budget raise its own cancellation or exhaustion first.
		if (baseOutcome is not Solution<string, string> baseSolution)
		{
			b.Poll();
			return Fail("Interrupted", "border solve stopped");
		}
		var tLow = baseSolution.LowerBound(translation);
		var tHigh = baseSolution.UpperBound(translation);
		// A translation tied to no item has no finite bound. Clamping then has no range to use, so
		// this case is refused instead.
		if (!tLow.IsFinite || !tHigh.IsFinite)
			return Fail("TranslationUnbounded", "the translation has no finite bound");
		// Clamping into [tLow, tHigh] keeps the second solve feasible: the fixed translation lies
		// inside the range the first solve allowed. Example: with tCentred 12 and a feasible range
		// of 3 to 9, at becomes 9 and ClampFired is set, because 9 differs from 12.
		var at = tCentred < tLow.Value ? tLow.Value : tCentred > tHigh.Value ? tHigh.Value : tCentred;
		// Fixing t before the second solve pins every border that depends on the translation, so
		// the borders returned match the reported translation rather than an arbitrary feasible
		// point.
		solverBase.Fix(translation, at, W("Translation", "t"));
		var slotFix = Math.Max(1L, b.Remaining);
		var fixOutcome = solverBase.Solve(slotFix, b.Cancellation);
		b.Charge(Math.Min(fixOutcome.WorkSpent, b.Remaining));
		if (fixOutcome is Conflict<string, string> fixConflict)
			return Fail("LaneBordersInfeasible", "the chosen translation leaves a cycle of weight " + fixConflict.TotalWeight);
		if (fixOutcome is not Solution<string, string> solution)
		{
			b.Poll();
			return Fail("Interrupted", "border solve stopped");
		}
		return new BorderSolution(null, "", tLow.Value, tHigh.Value, at, at != tCentred,
			[.. boundary.Select(v => solution.Value(v))]);
	}

	/// <summary>
	/// The link-compact leg gap. With a label: the gap d and the label's extent, plus the
	/// largest of d, the protected arrival and the label ink with the lane inset and the
	/// spacing between. Without one: the largest of d plus 8, the node pair, the protected
	/// arrival and two lane insets with the spacing between.
	/// </summary>
	public static Dyadic LinkGap(Dyadic d, Dyadic? labelExtent, Dyadic between)
	{
		if (labelExtent is { } clearance)
			return Add(Add(d, clearance), Max(d, ProtectedArrival, Add(Add(LabelInk, LaneInset), between)));
		// Without a label the gap takes the largest of four floors, and d + 8 is only one of them.
		return Max(Add(d, Dyadic.FromInteger(8)), NodePair, ProtectedArrival, Add(Twice(LaneInset), between));
	}

	/// <remarks>
	/// The centred branch's gap: the extent plus twice the clearance (the larger of d and the
	/// protected arrival) for a pooled single, four times the clearance otherwise.
	/// </remarks>
	public static Dyadic CentredGap(Dyadic d, Dyadic extent, GapAlternative gap)
	{
		// d appears twice, so the clearance is simply the larger of d and ProtectedArrival. With d
		// = 5 and ProtectedArrival = 7, a pooled single adds 14 and any other gap adds 28.
		var clearance = Max(d, d, ProtectedArrival);
		var allowance = gap == GapAlternative.Gmin
			? Twice(clearance)
			: Twice(Twice(clearance));
		return Add(extent, allowance);
	}

	public static string Policy => ProposalFamilies.Structural + ";" + Profile;

	public static int ArrangementCount(DomainRequest request) => ArrangementCount(request, Profile);

	public static int ArrangementCount(AdaptedRequest adapted, Torsavan.Layout.Scoring.AdmittedContext context, string profile)
	=> ArrangementCount(adapted, context, profile, null);

internal static int ArrangementCount(AdaptedRequest adapted, Torsavan.Layout.Scoring.AdmittedContext context, string profile, BandView? view)
	{
		ArgumentNullException.ThrowIfNull(adapted);
		ArgumentNullException.ThrowIfNull(context);
		// Only link-compact-lanes/4 uses licences and the arrangement order here. Every other
		// profile is counted from the request alone.
		if (profile != "link-compact-lanes/4") return ArrangementCount(adapted.Request, profile);
		var returns = adapted.Request.Analysis?.Returns.Select(r => r.Edge).ToHashSet() ?? [];
		// A supplied view provides the licences itself, and without one they are computed with no
		// step callback.
		var licences = view is null ? Licences(adapted, context, () => { }) : view.LicencesIn(adapted.Request);
		var spaceBent = SpaceBent(adapted.Request, licences);
		var order = ArrangementOrder(adapted.Request, returns, null, spaceBent, view, context, licences, true);
		return Offered(order);
	}

	static int Offered(List<ArrangementEntry> order)
	{
		var stacked = 0;
		foreach (var e in order) if (!Tail(e.Kind)) stacked++;
		// At most four non-tail entries are offered, while every tail entry is always offered. For
		// example, 6 stacked entries and 3 tail entries give 4 + 3 = 7.
		return Math.Min(stacked, 4) + (order.Count - stacked);
	}

	static bool Tail(ArrangementKind k) => k is ArrangementKind.Fold or ArrangementKind.Exits or ArrangementKind.Loop or ArrangementKind.FlowBucket or ArrangementKind.Spiral or ArrangementKind.Solved;

	/// <summary>
	/// The run's pair entries, in the run's order - no other kind, and not the cut.
	/// </summary>
	internal static List<ArrangementEntry> PairWave(List<ArrangementEntry> order)
		=> order.Where(e => e.Kind == ArrangementKind.Pair).ToList();

	static ArrangementEntry? EntryAt(List<ArrangementEntry> order, int index)
	{
		// A nonnegative index looks first among the offered stacked entries, then among the tail
		// entries. Below stackedKept it selects a stacked entry, otherwise it selects tail entry
		// index - stackedKept.
		if (index >= 0)
		{
			var keptOfTheOrder = 0;
			foreach (var e in order) if (!Tail(e.Kind)) keptOfTheOrder++;
			var stackedKept = Math.Min(keptOfTheOrder, 4);
			var head = index < stackedKept;
			var want = head ? index : index - stackedKept;
			var seen = 0;
			foreach (var e in order)
			{
				if (Tail(e.Kind) == head) continue;
				if (seen++ == want) return e;
			}
			return null;
		}
		// Only negative indices reach this point. They are always below stackedOffered, so the
		// list indexer receives a negative index.
		var stackedEntries = order.Where(e => !Tail(e.Kind)).ToList();
		var stackedOffered = Math.Min(stackedEntries.Count, 4);
		if (index < stackedOffered) return stackedEntries[index];
		var tailEntries = order.Where(e => Tail(e.Kind)).ToList();
		var tailIndex = index - stackedOffered;
		return tailIndex < tailEntries.Count ? tailEntries[tailIndex] : null;
	}

	/// <summary>
	/// The run's pair entries with their offered indices and names.
	/// </summary>
	public static List<(int Index, string Name)> PairWaveNames(AdaptedRequest adapted, Torsavan.Layout.Scoring.AdmittedContext context)
	{
		ArgumentNullException.ThrowIfNull(adapted);
		ArgumentNullException.ThrowIfNull(context);
		var returns = adapted.Request.Analysis?.Returns.Select(r => r.Edge).ToHashSet() ?? [];
		var licences = Licences(adapted, context, () => { });
		var order = ArrangementOrder(adapted.Request, returns, null, SpaceBent(adapted.Request, licences), null, context, licences, false);
		// The offered index of a pair starts after at most four non-pair entries. Non-pair entries
		// here include tail kinds, so this count can differ from the stacked count that Offered
		// uses.
		var cut = Math.Min(order.Count(e => e.Kind != ArrangementKind.Pair), 4);
		return PairWave(order).Select((e, i) => (cut + i, PairName(e))).ToList();
	}

	/// <summary>
	/// Bit 2 of Choice selects the first side and bit 1 the second, for example Choice 3 reads
	/// Mirror/Mirror.
	/// </summary>
	static string PairName(ArrangementEntry e) => "pair (" + e.Node.Value + ", " + e.Second!.Value + ") "
		+ ((e.Choice & 2) == 0 ? "Normal" : "Mirror") + "/" + ((e.Choice & 1) == 0 ? "Normal" : "Mirror");

	/// <summary>
	/// What the run offers once the cut is applied, and the size of its whole order.
	/// </summary>
	public static (int Kept, int Total) ExistingArrangements(AdaptedRequest adapted, Torsavan.Layout.Scoring.AdmittedContext context)
	{
		ArgumentNullException.ThrowIfNull(adapted);
		ArgumentNullException.ThrowIfNull(context);
		var returns = adapted.Request.Analysis?.Returns.Select(r => r.Edge).ToHashSet() ?? [];
		var licences = Licences(adapted, context, () => { });
		var order = ArrangementOrder(adapted.Request, returns, null, SpaceBent(adapted.Request, licences), null, context, licences, false);
		return (Offered(order), order.Count);
	}

	/// <summary>The size of the run's whole order, the cut not applied.</summary>
	public static int ArrangementChoices(AdaptedRequest adapted, Torsavan.Layout.Scoring.AdmittedContext context, string profile)
	{
		ArgumentNullException.ThrowIfNull(adapted);
		ArgumentNullException.ThrowIfNull(context);
		if (profile != "link-compact-lanes/4") return ArrangementChoices(adapted.Request, profile);
		var returns = adapted.Request.Analysis?.Returns.Select(r => r.Edge).ToHashSet() ?? [];
		var licences = Licences(adapted, context, () => { });
		var spaceBent = SpaceBent(adapted.Request, licences);
		return ArrangementOrder(adapted.Request, returns, null, spaceBent, null, context, licences, true).Count;
	}

	/// <summary>
	/// What the cut leaves behind, counted by kind and named for its first entry (null when
	/// the cut suffices).
	/// </summary>
	public static string? ArrangementsBeyondCut(AdaptedRequest adapted, Torsavan.Layout.Scoring.AdmittedContext context)
	{
		ArgumentNullException.ThrowIfNull(adapted);
		ArgumentNullException.ThrowIfNull(context);
		var returns = adapted.Request.Analysis?.Returns.Select(r => r.Edge).ToHashSet() ?? [];
		var licences = Licences(adapted, context, () => { });
		var stacked = ArrangementOrder(adapted.Request, returns, null, SpaceBent(adapted.Request, licences), null, context, licences, false)
			.Where(e => !Tail(e.Kind)).ToList();
		// Four or fewer stacked entries all fit within the cut, so nothing is omitted.
		if (stacked.Count <= 4) return null;
		static string Name(ArrangementEntry e) => e.Kind switch
		{
			ArrangementKind.Bend => "bend Right at " + e.Node.Value + " on arrangement " + Inv.S(e.Choice),
			ArrangementKind.ThreeWay => "three-way role " + Inv.S(e.Choice) + " at " + e.Node.Value,
			ArrangementKind.Tee => "T at " + e.Node.Value,
			_ => e.Kind + " at " + e.Node?.Value,
		};
		var beyond = stacked.Skip(4).ToList();
		return "swap " + CountOf(ArrangementKind.Swap) + ", T " + CountOf(ArrangementKind.Tee) + ", three-way role " + CountOf(ArrangementKind.ThreeWay) + ", bend " + CountOf(ArrangementKind.Bend) + "; first omitted " + Name(beyond[0]);

		int CountOf(ArrangementKind kind) => beyond.Count(e => e.Kind == kind);
	}

	static System.Collections.Immutable.ImmutableArray<BendLicence> Licences(AdaptedRequest adapted, Torsavan.Layout.Scoring.AdmittedContext context, Action step)
	{
		try
		{
			// The key includes the context and the inner sizes, so a kept answer is reused only
			// for the same context and sizes.
			var key = new KeptKey(1, -1, context, null, null, adapted.Sizes.Inner, null);
			return KeptAnswer<System.Collections.Immutable.ImmutableArray<BendLicence>>(adapted.Request, key, step, s => BendLicences.Compute(adapted.Request, context, adapted.Sizes.Inner, s));
		}
		catch (ArithmeticException e)
		{
			// An arithmetic overflow is a refused result (DomainExceeded), not an
			// exception escaping the producer.
			throw new Failure("DomainExceeded", "bend-licence/2: " + e.Message);
		}
	}

	/// <summary>
	/// The nodes that a SpaceOverflow licence's first branch leaves from, each once.
	/// </summary>
	static List<N> SpaceBent(DomainRequest req, System.Collections.Immutable.ImmutableArray<BendLicence> licences)
	{
		var bent = new List<N>();
		foreach (var n in req.Nodes)
			foreach (var l in licences)
				if (l.Kind == BendLicenceKind.SpaceOverflow && req.Edges.First(e => e.Id.Equals(l.Branches[0])).From.Equals(n.Id) && !bent.Contains(n.Id))
					bent.Add(n.Id);
		return bent;
	}

	/// <summary>
	/// How many return alternatives link-compact-lanes/4 presents: the product of the
	/// per-return side counts, or 0 for any other profile or where there are no returns.
	/// </summary>
	public static long ReturnAlternatives(DomainRequest request, string profile)
	{
		ArgumentNullException.ThrowIfNull(request);
		if (profile != "link-compact-lanes/4") return 0;
		var options = Run.ReturnOptions(request);
		if (options.Count == 0) return 0;
		long product = 1;
		// The product is taken unchecked, so many returns with several sides each can overflow a
		// long. For example, three returns offering 2, 2 and 3 sides give 12.
		foreach (var o in options) product *= o.Options.Length;
		return product;
	}
}
