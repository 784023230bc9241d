/*
 * Nudges a free flow's held drawing into fewer bends, and steers the search over sizes when that
 * drawing reads against the flow direction. Nudge builds a census of the held drawing, asks a
 * planner for moves and sends the whole plan through Try. If the plan fails, Nudge grows a subset
 * move by move, and every trial is applied to the same starting drawing, so the last accepted
 * trial ends up as Held. Try keeps a change only if it removes bends and then passes the checks
 * set by the rules and the validator. SeeksReading, RungEnd and SeekBySize bound and order the
 * size search, while SecondChance and Recovery run further rounds under budgets of their own.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;
using Torsavan.Layout.Validation;

namespace Torsavan.Layout.Search;

/// <summary>The shared analysis of one flow's free attempts: expected sizes, the request adapted per size, and
/// the held drawing the nudge passes improve, threaded through successive calls (a grid per convention, a rip-up
/// layer on top) so the work is done once.</summary>
internal sealed partial class FreeProgress
{
	/// <summary>Whether the grid's last offer reads against the direction: set where it is wired, consulted once
	/// the first call is past.</summary>
	public bool GridReadsAgainst { get; set; }

	/// <summary>Where the grid's last offer ended along the flow, in that drawing's own units (set where it is
	/// wired): where the grid's offer read against the direction, the floor an end-side check measures against
	/// whenever it lies further along than the held drawing's end.</summary>
	public double? GridEnd { get; set; }

	/// <summary>
	/// SeekShare and SeekBefore feed the share of work that SeeksReading grants to a reading
	/// search, and they are read only on its first entry.
	/// </summary>
	public long SeekShare { get; set; }
	public long SeekBefore { get; set; }

	public AdmittedContext Read => _read;

	public int SizeCount => _sizes.Count;

	public LaneTrunkSeen Seen => _rules.Seen;

	private void Nudge(long budget, CancellationToken token,
		Func<NudgeCensus.Result, List<NudgeCensus.Candidate>> planOf,
		Func<MaterializedDrawing, IReadOnlyList<NudgeCensus.Candidate>, NudgeJogs.Applied> apply,
		string version)
	{
		// Nothing to do without budget, or without a held drawing that carries an assigned context
		// for corner counting and validation.
		if (budget <= 0 || Held is not { Assigned: { } assigned } held)
		{
			return;
		}

		NudgeCensus.Result census;
		try
		{
			census = CensusOf(held);
		}
		catch (InvalidOperationException)
		{
			return;
		}

		var plan = planOf(census);
		if (plan.Count == 0)
		{
			return;
		}

		if (!NudgeJogs.PlainIds(held.Drawn.Drawing))
		{
			Note(version + ": no move made, an id the geometry's rewrite could spell otherwise");
			return;
		}

		// A seeded size adds a rule in Try: moves may not push nodes further from the reference.
		bool seeded = held.Name.Contains(SeededSize, StringComparison.Ordinal);

		long from = Spent;
		// Left counts only the work spent since this call began, so every trial sees what remains
		// of this nudge's own budget.
		long Left() => budget - (Spent - from);

		string wholePlan = Try(held, plan, assigned, seeded, Left(), token, apply, version);
		if (Stopped)
		{
			return;
		}

		// Try returns null on success, so a whole plan that passes keeps every move, and a failed
		// one starts the greedy pass from nothing.
		List<NudgeCensus.Candidate> kept = wholePlan == null ? plan : new();

		if (wholePlan != null && plan.Count > 1)
		{
			foreach (var move in plan)
			{
				if (Cut(token))
				{
					return;
				}

				// Each trial is applied to the original held drawing and not to the latest Held,
				// so it must carry every move kept so far. With plan [a, b, c], where a passes and
				// b fails, the trials are [a], then [a, b], then [a, c].
				List<NudgeCensus.Candidate> trial = [.. kept, move];
				// A trial as long as the plan would be the whole plan again, which has already
				// failed.
				if (trial.Count == plan.Count)
				{
					break;
				}

				if (Try(held, trial, assigned, seeded, Left(), token, apply, version) == null)
				{
					kept = trial;
				}

				if (Stopped)
				{
					return;
				}
			}
		}

		if (kept.Count != plan.Count)
		{
			Note(version + ": " + (kept.Count != 0
				? (plan.Count - kept.Count).ToString(CultureInfo.InvariantCulture) + " of " +
					plan.Count.ToString(CultureInfo.InvariantCulture) + " moves not kept"
				: "no move kept") + "; the whole plan: " + wholePlan);
		}
	}

	private void Note(string text)
	{
		// Notes gather into one string joined by "; " rather than overwriting each other.
		_nudgeNote = _nudgeNote == null ? text : _nudgeNote + "; " + text;
	}

	/// <summary>
	/// Returns a reason when the change makes reading worse, or null. Three things count as worse:
	/// starting to read against the direction, having more forward lines against it, or moving the
	/// end share nearer the start.
	/// </summary>
	private string ReadingWorse(MaterializedDrawing before, MaterializedDrawing after)
	{
		var ends = PlacementRules.ForwardEnds(_read);
		// Without forward ends there is nothing to measure reading against, so no change counts as
		// worse.
		if (ends == null)
		{
			return null;
		}

		var direction = _read.Direction;
		if (PlacementRules.ReadsAgainst(after, ends, direction) && !PlacementRules.ReadsAgainst(before, ends, direction))
		{
			return "it reads against the direction";
		}

		if (PlacementRules.AgainstReading(after, ends, direction, true, false) >
			PlacementRules.AgainstReading(before, ends, direction, true, false))
		{
			return "more forward lines against the reading direction";
		}

		if (PlacementRules.EndShare(after, ends, direction) is { } afterEnd &&
			PlacementRules.EndShare(before, ends, direction) is { } beforeEnd && afterEnd < beforeEnd)
		{
			return "its end nearer the flow-start side";
		}

		return null;
	}

	/// <summary>
	/// BottomUp falls to the default arm and maps to TopDown.
	/// </summary>
	private static FlowDirection Reversed(FlowDirection direction) => direction switch
	{
		FlowDirection.LeftRight => FlowDirection.RightLeft,
		FlowDirection.RightLeft => FlowDirection.LeftRight,
		FlowDirection.TopDown => FlowDirection.BottomUp,
		_ => FlowDirection.TopDown,
	};

	/// <summary>
	/// Returns a reason when the change alters how the drawing reads, or null when it does not:
	/// source orientation in both directions, the order of runs across the flow, and which lines
	/// between runs climb back.
	/// </summary>
	private string RunsReadOtherwise(FreeOutcome origin, MaterializedDrawing after)
	{
		var before = origin.Drawing;
		if (before == null)
		{
			return null;
		}

		var ends = PlacementRules.ForwardEnds(_read);
		if (ends != null)
		{
			foreach (var direction in new[] { _read.Direction, Reversed(_read.Direction) })
			{
				var was = PlacementRules.Orientation(before, ends, direction);
				var now = PlacementRules.Orientation(after, ends, direction);
				// Orientation is compared under both the flow direction and its reverse, and a
				// change in either part of the pair rejects the move.
				if (was.Item1 != now.Item1 || was.Item2 != now.Item2)
				{
					return "its sources or its reading direction read otherwise";
				}
			}
		}

		// The run checks apply only without lanes and with at least two runs in the record.
		if (_read.LaneCount > 0 || origin.Record is not { Runs.Length: >= 2 } record)
		{
			return null;
		}

		var run = new Dictionary<string, int>(StringComparer.Ordinal);
		for (int i = 0; i < record.Runs.Length; i++)
		{
			foreach (string member in record.Runs[i].Members)
			{
				// A member listed in more than one run is counted in the last of them.
				run[member] = i;
			}
		}

		bool flowIsY = _read.Direction is FlowDirection.TopDown or FlowDirection.BottomUp;
		var positionsBefore = NodeCenters(before);
		var positionsAfter = NodeCenters(after);
		double[] offsetsBefore = RunMeans(positionsBefore, record.Runs, run, flowIsY);
		double[] offsetsAfter = RunMeans(positionsAfter, record.Runs, run, flowIsY);
		for (int i = 0; i < offsetsBefore.Length; i++)
		{
			for (int j = 0; j < offsetsBefore.Length; j++)
			{
				// Order is compared with a tolerance of one unit. With runs at 10 and 20 before,
				// run 0 lies below run 1 less one (10 < 19); if run 1 drops to 9.5, then 10 < 8.5
				// is false and the runs count as swapped.
				if (i != j && (offsetsBefore[j] < offsetsBefore[i] - 1) != (offsetsAfter[j] < offsetsAfter[i] - 1))
				{
					return "its runs in another order across the flow";
				}
			}
		}

		foreach (var route in before.Routes)
		{
			// Only routes whose two ends sit in different runs are checked, and ClimbsBack must
			// give the same answer before and after.
			if (run.TryGetValue(route.From.Value, out int fromRun) && run.TryGetValue(route.To.Value, out int toRun) &&
				fromRun != toRun &&
				ClimbsBack(positionsBefore, route, run, flowIsY) != ClimbsBack(positionsAfter, route, run, flowIsY))
			{
				return "a line between runs climbing back otherwise";
			}
		}

		return null;
	}

	/// <summary>
	/// Applies the moves to origin's drawing and, on success, replaces Held with a copy of origin
	/// that carries the result. It returns null when the moves are kept, and otherwise a reason
	/// that Nudge puts into its note.
	/// </summary>
	private string Try(FreeHeld origin, IReadOnlyList<NudgeCensus.Candidate> moves, AdmittedContext assigned, bool seeded,
		long budget, CancellationToken token,
		Func<MaterializedDrawing, IReadOnlyList<NudgeCensus.Candidate>, NudgeJogs.Applied> apply, string version)
	{
		if (budget <= 0)
		{
			return "no work left";
		}

		var applied = apply(origin.Drawn.Drawing, moves);
		if (applied == null)
		{
			return "a move whose lines do not straighten cleanly";
		}

		// Corners are counted only when the StartCorners rule is on; otherwise both sides count
		// zero.
		int corners = _rules.StartCorners ? PlacementRules.Corners(assigned, applied.Drawing) : 0;
		int bends = origin.Drawn.Bends + applied.BendsDelta;
		// A move must remove at least one bend, with a negative BendsDelta, and must not add a
		// start or end off its corner.
		if (applied.BendsDelta >= 0 || corners > origin.Corners)
		{
			return bends.ToString(CultureInfo.InvariantCulture) + " bends and " +
				corners.ToString(CultureInfo.InvariantCulture) + " start(s) and end(s) off their corners";
		}

		// The reading and run checks run only under the crossings rule or for the nudge-corners/1
		// version.
		if (_rules.Crossings || string.Equals(version, "nudge-corners/1", StringComparison.Ordinal))
		{
			string worse = ReadingWorse(origin.Drawn.Drawing, applied.Drawing) ??
				RunsReadOtherwise(origin.Drawn, applied.Drawing);
			if (worse != null)
			{
				return worse;
			}
		}

		// The drawing is rebuilt the way origin's was, with inset, declared icons and the rung's
		// uniform scale, so validation and displacement see the final geometry.
		var declared = NodeIconLayout.Declare(
			origin.Inset ? NodeInset.Minimum(applied.Drawing, assigned) : applied.Drawing, assigned);
		var drawing = origin.Rung is { } rung ? UniformScaleDrawing.Scale(declared, rung) : declared;
		if (seeded && Displacement(drawing) > Displacement(origin.Drawing))
		{
			return "its nodes further from the reference";
		}

		var capability = origin.Drawn.Record.Partitions.IsEmpty
			? ValidationCapability.LinkCompactLanes4
			: ValidationCapability.LinkCompactLanes4Structural;
		var outcome = AdomainValidator.Validate(origin.Published, drawing.GeometryJson,
			origin.Departure == Convention.DepartureTight ? 8f : 14f, DrawingConvention.V45R9, capability,
			_relaxations, budget, token);
		// Work is charged whether the validator accepts or refuses.
		Spent += outcome.Validated?.Spent ?? outcome.Failure.Spent;

		if (outcome.Failure is { Kind: FailureKind.Cancelled })
		{
			// Stopped tells Nudge to abandon its remaining trials.
			Stopped = true;
			return "cancelled";
		}

		if (outcome.Validated is not { } validated)
		{
			return "refused by the validator: " + outcome.Failure.Rules.FirstOrDefault().ToString();
		}

		if (_rules.Crossings && validated.Crossings.Length > origin.Certificate.Crossings.Length)
		{
			return "more crossings than the drawing as laid";
		}

		Held = origin with
		{
			Drawn = origin.Drawn.Nudged(applied.Drawing, bends, origin.Drawn.RouteLength + applied.LengthDelta,
				version + ": " + applied.Moves),
			Drawing = drawing,
			Certificate = validated,
			Corners = corners,
			NudgedOff = origin.NudgedOff - applied.BendsDelta
		};
		return null;
	}

	private NudgeCensus.Result CensusOf(FreeHeld best)
	{
		var floors = new Dictionary<string, string>(StringComparer.Ordinal);
		// A node listed more than once keeps its last floor.
		foreach (var (node, floor, _, _, _) in _read.NodeFloors())
		{
			floors[node] = floor;
		}

		char axis = _read.Direction is FlowDirection.TopDown or FlowDirection.BottomUp ? 'v' : 'h';
		// The fallback pool box is scaled by the rung's enlargement so that it matches a drawing
		// that has been scaled up.
		double scale = best.Rung is { } rung ? Exact(rung.Enlargement) : 1;
		var pool = NudgeCensus.PoolFromChecks(best.Certificate.ChecksRun);
		// A pool read from the checks already run takes precedence. Without one, the context's
		// inner rectangle is used, and failing that a fixed box.
		if (pool == null)
		{
			pool = _read.InnerRectangle() is { } inner
				? new NudgeCensus.Box(Exact(inner.Item1) * scale, Exact(inner.Item2) * scale, Exact(inner.Item3) * scale,
					Exact(inner.Item4) * scale)
				: new NudgeCensus.Box(24 * scale, 24 * scale, 936 * scale, 516 * scale);
		}

		return NudgeCensus.Of(best.Drawn.Drawing.GeometryJson, floors, null, axis, Exact(best.Departure), pool);
	}

	private bool SeeksReading(long spent, long budget)
	{
		// A reading search needs the ReadingLadder rule and a held drawing that reads or folds
		// against the direction. Outside a last resort, it also needs a call after the first one
		// in which the grid's offer reads against the direction.
		if (!_rules.ReadingLadder || (!_lastResort && (_firstCall || !GridReadsAgainst)) || !HeldReadsAgainst)
		{
			return false;
		}

		if (!_seeking)
		{
			// The share is the smallest of a quarter of SeekShare, three times the work so far and
			// what the budget leaves after an eighth of SeekShare. With SeekShare 800, SeekBefore
			// 50, spent 100 and budget 2000, that is min(200, 450, 1800) = 200, so the seek ends
			// at 300.
			long share = Math.Min(Math.Min(SeekShare / 4, 3 * (SeekBefore + spent)), budget - spent - SeekShare / 8);
			// A share of zero or less leaves _seeking off, so a later call can compute it again.
			if (share <= 0)
			{
				return false;
			}

			Notes.Add("the held drawing " + (Held.Drawn.ReadsAgainst ? "reads" : "folds") +
				" against the direction: the along variants go on alone, under " +
				share.ToString(CultureInfo.InvariantCulture) + " units");
			_seekEnd = spent + share;
		}

		_seeking = true;
		return true;
	}

	/// <summary>
	/// On the first call, a held drawing that reads against the direction is left for a later call
	/// under the ladder.
	/// </summary>
	private bool LeavesForLater() => _rules.ReadingLadder && _firstCall && HeldReadsAgainst;

	private bool HeldReadsAgainst => Held?.Drawn is { } drawn && (drawn.ReadsAgainst || drawn.FoldsBack);

	private bool SeeksOneRun => _seeking && Held?.Drawn is { FoldsBack: true } drawn && !drawn.ReadsAgainst;

	/// <summary>
	/// Searches sizes in three passes. First, only the first placement of each rung, until a result
	/// is found or half the seek window is spent. Next, the other placements of the rungs already
	/// reached, up to the one found. Last, the rungs not yet reached. SeekAt returns a negative
	/// step to stop the search, zero to move on to the next rung, and a positive step to go on.
	/// </summary>
	private bool SeekBySize(ref long spent, long budget, CancellationToken token, ISyntheticSizeProvider provider,
		int sweeps, int passes, int fromAt, int fromPlace)
	{
		int first = Math.Min(3, sweeps);
		int found = -1;
		int reached = fromAt - 1;
		int end = RungEnd();
		// Half of the window from the present work to _seekEnd, as set by SeeksReading.
		long half = spent + (_seekEnd - spent) / 2;
		for (int at = fromAt; at < end && found < 0 && spent < half; at++)
		{
			reached = at;
			for (int place = 0; place < passes && found < 0; place++)
			{
				// fromAt and fromPlace let a resumed search skip placements already tried at its
				// first rung.
				if (!FirstPlace(place, sweeps, first) || (at == fromAt && place < fromPlace))
				{
					continue;
				}

				int step = SeekAt(at, place, ref spent, ref found, budget, token, provider, sweeps, first);
				if (step < 0)
				{
					// On a stop, the search counts as a success only if a drawing is held.
					_seeking = false;
					return Held != null;
				}

				if (step == 0)
				{
					break;
				}
			}
		}

		// Placements after the found rung are not revisited, and the inner loop stops once the
		// rung it is on is the found one.
		for (int at = fromAt; at <= reached && (found < 0 || at < found); at++)
		{
			for (int place = 0; place < passes && found != at; place++)
			{
				if (FirstPlace(place, sweeps, first) || (at == fromAt && place < fromPlace))
				{
					continue;
				}

				int step = SeekAt(at, place, ref spent, ref found, budget, token, provider, sweeps, first);
				if (step < 0)
				{
					_seeking = false;
					return Held != null;
				}

				if (step == 0)
				{
					break;
				}
			}
		}

		for (int at = reached + 1; at < end && found < 0; at++)
		{
			for (int place = 0; place < passes && found < 0; place++)
			{
				if (at == fromAt && place < fromPlace)
				{
					continue;
				}

				int step = SeekAt(at, place, ref spent, ref found, budget, token, provider, sweeps, first);
				if (step < 0)
				{
					_seeking = false;
					return Held != null;
				}

				if (step == 0)
				{
					break;
				}
			}
		}

		_seeking = false;
		return true;
	}

	/// <summary>
	/// Returns a reason with a leading space when a drawing is unclean, or null. The order is
	/// reading against the direction, then a fold while one run is sought, then runs stepping back,
	/// then lines climbing back.
	/// </summary>
	private string Unclean(FreeOutcome drawn)
	{
		if (drawn.ReadsAgainst)
		{
			return " reading against the direction";
		}

		if (drawn.FoldsBack && SeeksOneRun)
		{
			return " its fold reading against the direction";
		}

		if (drawn.StepsBack)
		{
			return " its runs stepping against the reading order";
		}

		if (drawn.WrapsBack <= 0)
		{
			return null;
		}

		return " " + drawn.WrapsBack.ToString(CultureInfo.InvariantCulture) + " line(s) climbing back between runs";
	}

	private string EndsNearer(FreeOutcome drawn)
	{
		if (!_rules.LadderEndSide || drawn.Drawing == null || Held is not { } held ||
			PlacementRules.ForwardEnds(_read) is not { } ends)
		{
			return null;
		}

		if (PlacementRules.EndShare(drawn.Drawing, ends, _read.Direction) is not { } end)
		{
			return null;
		}

		double? floor = PlacementRules.EndShare(held.Drawing, ends, _read.Direction);
		// When the grid's last offer read against the direction and ended further along, its end
		// becomes the floor in place of the held drawing's end.
		if (GridReadsAgainst && GridEnd is { } gridEnd && (!floor.HasValue || gridEnd > floor.Value))
		{
			floor = gridEnd;
		}

		// EndSlack lets a candidate fall a little short of the floor. With a floor of 0.80, an end
		// at 0.70 is reported whenever EndSlack is below 0.10.
		if (floor is not { } limit || end >= limit - EndSlack)
		{
			return null;
		}

		return " its end at " + end.ToString("0.00", CultureInfo.InvariantCulture) +
			" along the flow, nearer the start than " + limit.ToString("0.00", CultureInfo.InvariantCulture);
	}

	private int RungEnd()
	{
		// A held drawing that folds back without reading against the direction may search every
		// size.
		if (Held?.Drawn is { FoldsBack: true, ReadsAgainst: false })
		{
			return _sizes.Count;
		}

		var scales = _read.UniformScales();
		// With no held rung, the step count falls back to 1024, and it is capped by the grid's
		// rung steps when those are known.
		int steps = Math.Min(Held?.Rung?.StepCount ?? 1024, GridRungSteps ?? int.MaxValue);
		int reach = 1;
		for (int i = 0; i < scales.Length; i++)
		{
			if (scales[i].StepCount == steps)
			{
				// reach is one past the index of the last scale whose step count matches the held
				// one. If the held steps belong to scales[0], reach is 2, so sizes on scales 0 and
				// 1 pass and scale 2 stops the list. Without a match, reach stays 1.
				reach = i + 2;
			}
		}

		int end = 0;
		// Sizes with no scale, or with a scale absent from the list (IndexOf gives -1), always
		// pass. The count stops at the first size that fails, even if a later one would pass.
		while (end < _sizes.Count && (_sizes[end].Scale is not { } rung || scales.IndexOf(rung) + 1 <= reach))
		{
			end++;
		}

		if (end < _sizes.Count)
		{
			Notes.Add(_sizes[end].Name + " and smaller not sought: reading with the direction costs at most one font rung");
		}

		return end;
	}

	private IChargeRecorder? Tapes(IChargeRecorder? next = null) =>
		Bank != null && RipUpReplay ? new ChargeTapes { Next = next } : next;

	public long SecondChance(long budget, CancellationToken token, ISyntheticSizeProvider provider) =>
		SecondChance(budget, 0, token, provider);

	public long SecondChance(long beyond, long banked, CancellationToken token, ISyntheticSizeProvider provider)
	{
		// A negative banked amount is treated as none, and Round receives the sum of what is
		// beyond W and what is banked.
		banked = Math.Max(0, banked);
		return Round(beyond + banked, token, provider, held => "the second chance, under " +
			beyond.ToString(CultureInfo.InvariantCulture) + " units beyond W" +
			(banked > 0 ? " plus " + banked.ToString(CultureInfo.InvariantCulture) + " banked" : "") + ": " + held);
	}

	/// <summary>The centre of each named box on a drawing.</summary>
	private static Dictionary<string, (double X, double Y)> Centres(MaterializedDrawing drawing)
	{
		var centres = new Dictionary<string, (double, double)>(drawing.Nodes.Length, StringComparer.Ordinal);
		foreach (var node in drawing.Nodes)
		{
			// Duplicate node ids keep the centre of the last node.
			centres[node.Id.Value] = (node.Box.X + node.Box.Width / 2, node.Box.Y + node.Box.Height / 2);
		}

		return centres;
	}

	public void ShareSizes(FreeProgress other)
	{
		// _sized and _sizes are indexed in step. Each size looks for its match in other, first at
		// the same index and otherwise by name.
		for (int i = 0; i < _sized.Length; i++)
		{
			string label = _sizes[i].Name;
			int match = i < other._sizes.Count && string.Equals(label, other._sizes[i].Name, StringComparison.Ordinal)
				? i : other._sizes.FindIndex(s => string.Equals(s.Name, label, StringComparison.Ordinal));
			// Only empty slots are filled, and the tight-rung flag travels with the adapted
			// request, its array allocated on first need.
			if (_sized[i] is null && match >= 0 && other._sized[match] is { } adapted)
			{
				_sized[i] = adapted;
				if (other._tightRung is { } otherTight && otherTight[match])
				{
					(_tightRung ??= new bool[_sizes.Count])[i] = true;
				}
			}
		}
	}

	public long Recovery(long budget, CancellationToken token, ISyntheticSizeProvider provider)
	{
		string message = "the returns-join recovery, under " +
			budget.ToString(CultureInfo.InvariantCulture) +
			" units the second chance left";
		// The check for a returns-only join runs on a budget of its own, and its work is added to
		// Spent before Round takes what remains.
		var localBudget = new StageBudget(budget, token);
		bool? localApplies = ReturnJoinsApply(localBudget);
		Spent += localBudget.Spent;
		long result = localBudget.Spent;
		string localSpent = localBudget.Spent.ToString(CultureInfo.InvariantCulture);
		if (!localApplies.GetValueOrDefault())
		{
			// A null answer means the check was stopped, so the token is checked with Cut before
			// the note is written.
			if (localApplies is null)
			{
				Cut(token);
			}

			Notes.Add(message + ": " + (localApplies is null
				? "stopped reading whether a returns-only join applies"
				: "no node takes a returns-only join") + ", work " + localSpent);
			// Without a returns-only join, the rest of the budget goes back to the caller, never
			// below zero.
			return Math.Max(0, budget - localBudget.Spent);
		}

		_recovering = true;
		// A fresh selection gathers the rows offered during this round, so the final choice
		// reflects this recovery alone.
		_selection = new RecoverySelection<KeptRow>();

		try
		{
			long left = Round(budget - localBudget.Spent, token, provider, held => message +
				", " + localSpent + " of them reading whether a returns-only join applies: " + held);
			var selected = _selection.Final;

			// The selection's final row replaces Held only if it is a different drawing, and its
			// rung index and upper flag come with it.
			if (selected is not null && !ReferenceEquals(selected.Held, Held))
			{
				Held = selected.Held;
				int selectedAt = selected.At;
				bool selectedUpper = selected.Upper;
				_heldAt = selectedAt;
				_heldUpper = selectedUpper;
				Notes.Add("the returns-join recovery takes its last resort, " + selected.Held.Name + " variant " +
					selected.Held.Variant.ToString(CultureInfo.InvariantCulture) +
					": no drawing that goes downward found within the supported search and budget");
			}

			result = left;
		}
		finally
		{
			// _recovering is cleared even if the round throws.
			_recovering = false;
		}

		return result;
	}
}
