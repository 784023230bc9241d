/*
 * Runs the structural phase of a search run and the per-unit helpers it relies on. StructuralPhase
 * first spends the credit on discovery: natural returns, then multiway, then region domains. It
 * then gives stages 8 and 9 a first pass over every size descriptor and, under plan.Second, lends
 * what is left to units that never started. It ends with a ledger line that adds back up to the
 * credit. Inside a unit, ProposeStructural builds and judges proposals until DropOne stops it, and
 * RegionOne turns that into a unit outcome. The helpers share the `used` counter passed by ref,
 * the Latched flag, the Units rows and the Schedule.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Evaluation;
using Torsavan.Layout.Measurement;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;
using Torsavan.Layout.Validation;

namespace Torsavan.Layout.Search;

internal static partial class ThirdProfileSearch
{
		private sealed partial class Run
		{
			/// <summary>
			/// Makes one structural proposal for a slot and decides whether the unit ends here. A
			/// tuple carries the outcome, updated units, proposal count, best result and detail;
			/// null tells the caller the unit may go on. `built` always receives the last proposal,
			/// or null when the pool ends the unit.
			/// </summary>
			private (UnitOutcome, long, int, Result?, string)? RegionOne(int stage, int index, ProposalSlot slot, int multiwayFloor, long slice, ref long used, ref int proposals, ref Result? best, out StructuralProposal? built)
			{
				// When the pool already ends the unit, no proposal is built and PoolEnd supplies
				// the outcome.
				if (_poolEndsUnit)
				{
					built = null;
					return PoolEnd(slice, used, proposals, best);
				}
				// Under StageQualityFive the floor is 0, so only a result with no licensed bends
				// can trigger the floor stop below.
				int floor = _options.StageQualityFive ? 0 : multiwayFloor;
				var (step, proposal) = ProposeStructural(stage, index, slot, slice, ref used, ref proposals, ref best);
				built = proposal;
				if (step == "Interrupted")
				{
					// Names the structural step that was running when the interruption came, if
					// one was recorded, so the detail shows where the slice or cancellation hit.
					string where = StructuralStep != null ? " in " + StructuralStep : "";
					return (UnitOutcome.Interrupted, used, proposals, best,
						(Latched ? "cancelled" : "the slice ended") + where + " at proposal " + slot?.ToString());
				}
				if (step == "Recheck")
				{
					return (UnitOutcome.Evaluated, used, proposals, best, "the final-pair recheck re-sized " + _recheck);
				}
				// The held best is checked against the floor after the proposal is judged. A held
				// result with fewer licensed bends than the floor is reported as a breach, but the
				// unit still continues.
				StageQuality? held = best?.Key.Quality;
				if (held != null && held.LicensedBends < floor)
				{
					Breach("the held result " + best!.Key.Slot?.ToString() + " of " + Names[stage] + " counts "
						+ held.LicensedBends.ToString(CultureInfo.InvariantCulture) + " licensed bends, below the multiway floor "
						+ floor.ToString(CultureInfo.InvariantCulture));
				}
				// The floor stop needs a held result with zero crossings, offset spines and runs,
				// at or under both floors, and no lost proof. Such a result cannot be beaten
				// structurally, so the unit ends as Evaluated and FloorStops counts it.
				if (ProofLost == null
					&& best?.Key is { Crossings: 0, OffsetSpines: 0, Runs: 0 } key
					&& key.Quality is { } quality
					&& quality.LicensedBends <= floor
					&& quality.AgainstFlow <= AgainstFlowFloor)
				{
					FloorStops++;
					_unitFloorStop = true;
					return (UnitOutcome.Evaluated, used, proposals, best,
						"a zero-crossing result at the structural floor (licensed bends " + floor.ToString(CultureInfo.InvariantCulture)
						+ ", against-flow at the return floor)");
				}
				// Null means neither an interruption, a recheck nor a floor stop ended the unit.
				return null;
			}

			/// <summary>
			/// Returns the judged step and the last proposal built. "Interrupted" comes back
			/// without any build when cancellation is requested or the slice has no units left.
			/// Otherwise it builds, charges and judges proposals in a loop, using the same honoured
			/// ordering list each time.
			/// </summary>
			private (string, StructuralProposal?) ProposeStructural(int stage, int index, ProposalSlot slot, long slice, ref long used, ref int proposals, ref Result? best)
			{
				_structuralOffered++;
				StructuralStep = null;
				if (_token.IsCancellationRequested)
				{
					Latched = true;
					return ("Interrupted", null);
				}
				// A slice with zero or negative remaining units cannot fund even one build. Unlike
				// cancellation, this does not latch.
				if (slice - used <= 0L)
				{
					return ("Interrupted", null);
				}
				List<OrderingEntry> honoured = Honoured();
				StructuralProposal proposal;
				(string, StructuralProposal?) judged;
				// Each round gets a fresh StageBudget holding only what is still unspent, so one
				// round's spending shrinks the next round's budget.
				do
				{
					_order++;
					var budget = new StageBudget(slice - used, _token);
					proposal = StructuralProducer.Build(_ad, _ctx, slot, budget, _options.Profile, true,
						!_options.WithoutRegionRoles, !_options.WithoutRegionSplitAcross, !_options.WithoutRegionSideEntry,
						!_options.WithoutRegionLadderRoles, _options.RegionLanes, !_options.WithoutLanePoolBound,
						!_options.WithoutReturnAssignmentScreen, false, null, !_options.WithoutDecisionEntrySide,
						!_options.WithoutForcedBends, !_options.WithoutLaneSides, !_options.WithoutDecisionBends, _options.WithBranchBends,
						_options.WithSpanBound, _options.SpanBoundShadow, _solveMemo, !_options.WithoutMergeArrival,
						!_options.WithoutReturnAround, !_options.WithoutCrossLaneJogs, !_options.WithoutReturnJoin,
						!_options.WithoutSharedStretches, !_options.WithoutSidewaysTail, !_options.WithoutForwardAround, honoured);
					// The build's spending is added to `used` before Judge runs, so Judge sees the
					// remaining slice without the build's cost.
					used += budget.Spent;
					judged = Judge(stage, index, slot, proposal, budget.Spent, slice, ref used, ref proposals, ref best, null, 1, null);
				}
				while (DropOne(proposal, judged.Item1, null, 0, honoured) && !_token.IsCancellationRequested && slice - used > 0L);
				return judged;
			}

			/// <summary>
			/// Runs one forced slot with its D replaced by `d`, outside the normal unit flow. It
			/// uses a local held result and proposal count, so the run's best is untouched. It
			/// writes a DiagnosticSlotRecord with the outcome, violations, geometry and units
			/// spent.
			/// </summary>
			private (UnitOutcome, long, int, Result?, string) DiagnosticUnit(int stage, int index, Dyadic d, long slice, long used, ProposalSlot forced)
			{
				ProposalSlot slot = forced with { D = d };
				long before = used;
				int proposals = 0;
				// The row count is taken before the proposal so that only a row appended by this
				// call is used for the outcome and detail.
				int rowsBefore = Rows.Count;
				Result? held = null;
				_structuralLeaf = null;
				var (step, proposal) = ProposeStructural(stage, index, slot, slice, ref used, ref proposals, ref held);
				LeafOutcome? leaf = _structuralLeaf;
				ProposalRow? row = Rows.Count > rowsBefore ? Rows[Rows.Count - 1] : null;
				// The outcome is chosen in this order: interruption, then sizing recheck, then the
				// new row's outcome, then the proposal's outcome, then "Built".
				string outcome = step == "Interrupted" ? "Interrupted"
					: step == "Recheck" ? "SizingRecheck"
					: row?.Outcome ?? proposal?.Outcome ?? "Built";
				string detail;
				if (step == "Interrupted")
				{
					string where = StructuralStep != null ? " in " + StructuralStep : "";
					detail = (Latched ? "cancelled" : "the slice ended") + where + " at the forced slot " + slot?.ToString();
				}
				else
				{
					detail = row?.Detail ?? proposal?.Detail ?? "";
				}
				ValidationFailure? failure = leaf?.ValidationFailure;
				ImmutableArray<string> violations = failure != null
					? failure.Violations.Select(v => v.ToString()).ToImmutableArray()
					: ImmutableArray<string>.Empty;
				// The record uses 14f when d equals Convention.DepartureDefault and 8f otherwise.
				// Its last field is the units charged by this call, `used - before`.
				Diagnostic.Add(new DiagnosticSlotRecord(Names[stage], index, forced.ToString(), proposal?.Slot ?? slot,
					ImmutableArray<string>.Empty, outcome, detail, null, held?.Key.ToString(), held?.Key, violations,
					leaf?.Materialized?.GeometryJson, d == Convention.DepartureDefault ? 14f : 8f,
					proposal?.Envelope?.Checker, _ctx, used - before));
				return (step == "Interrupted" ? UnitOutcome.Interrupted : UnitOutcome.Evaluated, used, proposals, held,
					"diagnostic forced slot " + slot?.ToString() + ": " + outcome);
			}

			/// <summary>
			/// Charges the cost of scoring a materialized leaf, and of comparing it with the best,
			/// against what is left of the slice. It returns null when both charges fit. Otherwise
			/// it returns the name of the phase where the meter ended. Units actually charged are
			/// always added to `used`.
			/// </summary>
			private string? StructuralScoring(int stage, int index, ProposalSlot slot, LeafOutcome leaf, int crossings, Result? best, long slice, ref long used)
			{
				long room = slice - used;
				long charged = 0L;
				// The meter's callback refuses a charge on cancellation (and latches) or when the
				// charge exceeds what remains of the room. Accepted units add up in `charged`.
				var meter = new UnitMeter(units =>
				{
					if (_token.IsCancellationRequested)
					{
						Latched = true;
						return false;
					}
					if (units > room - charged)
					{
						return false;
					}
					charged += units;
					return true;
				});
				MaterializedDrawing drawing = leaf.Materialized;
				long points = 0L;
				foreach (DrawnRoute32 route in drawing.Routes)
				{
					points += route.Points.Length;
				}
				string phase = "structural scoring";
				try
				{
					// The cost is one plus the counts of nodes, lanes, labels and routes, plus all
					// route points. For example, 2 nodes, 1 lane, 0 labels and 2 routes with 3 and
					// 4 points cost 1+2+1+0+2+7 = 13.
					meter.Charge(1L + drawing.Nodes.Length + drawing.Lanes.Length + drawing.Labels.Length + drawing.Routes.Length + points);
					phase = "comparison";
					// The comparison is charged only when a best exists. It uses a key for this
					// leaf with the given crossings, the stage's class, index and slot,
					// Dyadic.Zero and 0.
					if (best != null)
					{
						meter.Charge(FifthProfileSearch.CompareUnits(new TotalKey(crossings, ClassOf(stage), index, slot, Dyadic.Zero, 0), best.Key));
					}
				}
				catch (UnitMeter.Ended)
				{
					// Units charged before the meter ended still count as used.
					used += charged;
					return phase;
				}
				used += charged;
				return null;
			}

			/// <summary>
			/// Spends the structural credit on three discoveries in order: natural returns,
			/// multiway, then region. It returns the units spent, a ledger phrase and whether
			/// discovery was interrupted. Each later step only gets what the earlier ones left.
			/// </summary>
			// A structural stage's units recorded after rowsBefore, by outcome.
			private string StructuralStageLine(int stage, int rowsBefore)
				=> new StageTally { run = this, rowsBefore = rowsBefore }.Outcomes(stage);

			// A stage takes part in a lending sweep while it holds never-started units; its
			// bookkeeping is one unit per such unit.
			private static bool LendEligible(Schedule plan, int stage)
				=> new UnstartedStages { plan = plan }.HasUnstarted(stage);

			/// <summary>
			/// The number of never-started units in the stage. StructuralLend charges it as
			/// bookkeeping on every sweep the stage takes part in.
			/// </summary>
			private static long LendCost(Schedule plan, int stage)
				=> new UnstartedStages { plan = plan }.UnstartedCount(stage);

			/// <summary>
			/// Spends the credit in order: one unit plus one per natural return, then multiway
			/// discovery, then region discovery. Each step gets only what the earlier ones left. It
			/// returns the units charged, a line for the ledger and whether discovery was
			/// interrupted.
			/// </summary>
			private (long Charged, string Line, bool Unsearched) StructuralDiscovery(long credit)
			{
				StructuralAnalysis? analysis = _request.Request.Analysis;
				int returns = analysis == null ? 0 : analysis.Returns.Length;
				long spent = 1L + returns;
				// With 3 natural returns the first step needs 4 units. A credit of 3 makes it stop
				// at once, charging 0.
				if (spent > credit)
				{
					return (0L, "DiscoveryInterrupted: the structural discovery needs " + FormatCount(spent) + " units and the credit holds " + FormatCount(credit), true);
				}
				// A null multiway discovery means it was interrupted. Its partial spending is
				// still charged along with the first step.
				var multiwayBudget = new StageBudget(credit - spent, _token);
				_multiwayDiscovery = MultiwayDomain.Discover(_request.Request, multiwayBudget, false);
				if (_multiwayDiscovery == null)
				{
					return (spent + multiwayBudget.Spent, "DiscoveryInterrupted: the multiway discovery stopped after " + FormatCount(multiwayBudget.Spent) + " units of the credit " + FormatCount(credit - spent), true);
				}
				spent += multiwayBudget.Spent;
				int multiwayFloor = _multiwayDiscovery.Floor;
				var regionBudget = new StageBudget(credit - spent, _token);
				_regionDomains = StructuralProducer.RegionDomains(_request.Request, regionBudget, !_options.WithoutRegionRoles, _options.RegionLanes);
				if (_regionDomains is not { } domains)
				{
					return (spent + regionBudget.Spent, "DiscoveryInterrupted: the region discovery stopped after " + FormatCount(regionBudget.Spent) + " units of the credit " + FormatCount(credit - spent), true);
				}
				spent += regionBudget.Spent;
				// When multiway found decisions and region domains exist, the region domains are
				// cleared, so the region step has no cursor positions. The line then reports
				// RegionMultiwayBoundary.
				bool multiwayBoundary = !_multiwayDiscovery.Decisions.IsEmpty && !domains.IsEmpty;
				if (multiwayBoundary)
				{
					domains = ImmutableArray<int>.Empty;
					_regionDomains = domains;
				}
				string region = multiwayBoundary
					? RegionMultiwayBoundary
					: domains.IsEmpty
						? _request.Request.Lanes.Length > 0 && _options.RegionLanes
							? "no region cursor position (region-lanes/1: no region step inside a lane)"
							: "no region cursor position (lane-free requests only in this build)"
						: "region cursor of " + FormatCount(domains.Length) + " position(s), domains " + string.Join(",", domains.Select(x => FormatCount(x)));
				return (spent, "structural discovery " + FormatCount(spent) + " (natural returns " + FormatCount(returns) + ", "
					+ MultiwayFound(_multiwayDiscovery) + ", multiway floor " + FormatCount(multiwayFloor) + "; " + region + ")", false);
			}

			/// <summary>
			/// True when the multiway discovery offered something or at least one region domain
			/// remains.
			/// </summary>
			private bool StructuralOffers =>
				_multiwayDiscovery?.Offered == true || _regionDomains is { IsEmpty: false };

			/// <summary>
			/// Alternates two stages over each descriptor index: first the new stage, then the
			/// structural stage. It returns the units spent from `units`. Cancellation gives
			/// Unreached rows. A new-stage unit dominated by the best is skipped by design and its
			/// row index goes into BoundRows.
			/// </summary>
			private long SharePass(int newStage, int structuralStage, long units, Schedule plan, ref Result? best)
			{
				long left = units;
				for (int count = Descriptors.Count, index = 0; index < count; index++)
				{
					foreach (int stage in new[] { newStage, structuralStage })
					{
						SizeDescriptor descriptor = Descriptors[index];
						bool isNew = stage == newStage;
						if (Latched || _token.IsCancellationRequested)
						{
							Latched = true;
							Units.Add(new UnitRow(Names[stage], index, descriptor, UnitOutcome.Unreached, 0L, 0L, 0, "cancellation latched before the unit opened"));
						}
						else if (isNew && Dominated(best, stage, index))
						{
							Units.Add(new UnitRow(Names[stage], index, descriptor, UnitOutcome.SkippedByDesign, 0L, 0L, 0, DominatedDetail(best, stage, index)));
							BoundRows.Add(Units.Count - 1);
						}
						else
						{
							// Only a best with zero crossings is passed on when opening units.
							Result? held = best != null && best.Key is { Crossings: 0 } ? best : null;
							// For the structural stage's turn, the new stage is opened at index +
							// 1, since its unit at index has already had its turn.
							int opened = Open(plan, newStage, isNew ? index : index + 1, held, ref left) + Open(plan, structuralStage, index, ref left);
							long unit = WorkSlices.Unit(left, opened);
							// The structural stage's slice is raised by RegionValidationBound but
							// never above `left`. A zero unit stays zero, so that unit goes
							// unfunded.
							long slice = isNew || unit == 0L ? unit : Math.Min(left, unit + RegionValidationBound);
							if (slice == 0L)
							{
								UnitOutcome outcome;
								string detail;
								if (left > 0L)
								{
									outcome = UnitOutcome.UnitUnfunded;
									detail = "a slice of 0 units";
								}
								else
								{
									outcome = UnitOutcome.Unreached;
									detail = "the stage's work ended";
								}
								// Under plan.Second, unfunded or unreached units are deferred
								// rather than written, so lending can still start them.
								if (plan.Second)
								{
									plan.Defer(stage, index, outcome, detail);
								}
								else
								{
									Units.Add(new UnitRow(Names[stage], index, descriptor, outcome, 0L, 0L, 0, detail));
								}
							}
							else
							{
								Result? result = RunUnit(stage, index, descriptor, DOf(stage), slice, opened, ref left, plan);
								// The best is replaced only by a strictly lower key, so on a tie
								// the earlier result is kept.
								if (result != null && (best == null || result.Key.CompareTo(best.Key) < 0))
								{
									best = result;
								}
							}
						}
					}
				}
				return units - left;
			}

			/// <summary>
			/// Returns the best result, the units charged, the ledger line and whether discovery
			/// was interrupted. On cancellation it charges nothing and reports an interruption. A
			/// pool refusal charges nothing and is not an interruption.
			/// </summary>
			public (Result?, long, string, bool) StructuralPhase(long credit, Schedule plan)
			{
				if (Latched || _token.IsCancellationRequested)
				{
					Latched = true;
					return (null, 0L, "DiscoveryInterrupted: cancellation latched before the structural discovery", true);
				}
				string? refusal = PoolRefusal;
				if (refusal != null)
				{
					return (null, 0L, "the structural discovery not started: LaneHeadersExceedPool (" + refusal + "), so nothing is discovered or charged", false);
				}
				var (discovery, discoveryLine, interrupted) = StructuralDiscovery(credit);
				if (interrupted)
				{
					return (null, discovery, discoveryLine, true);
				}
				// Everything after discovery is shared by the two first passes and lending.
				long rest = credit - discovery;
				Result? best = null;
				int rowsBefore = Units.Count;
				// Stage 8 gets WorkSlices.FirstStage of the rest. Stage 9 gets whatever stage 8
				// did not spend.
				long firstGrant = WorkSlices.FirstStage(rest);
				long firstEight = StructuralFirstPass(8, firstGrant, plan, ref best);
				long firstNine = StructuralFirstPass(9, rest - firstEight, plan, ref best);
				long firstPass = firstEight + firstNine;
				// Bookkeeping is recorded after the first passes so the line can show it apart
				// from what lending adds.
				long firstBookkeeping = plan.Bookkeeping;
				long lent = 0L;
				long left = rest - firstPass;
				string lending = "no lending under work-slices/1";
				if (plan.Second)
				{
					(lent, left, lending) = StructuralLend(plan, left, ref best);
				}
				string bestLine = best != null
					? "the best is " + best.StageName + (best.Key.Quality is { } quality ? " (" + quality.ToString() + ")" : "") + ", classes " + FormatUnits(best.Key.Classes)
					: "no structural result";
				// Execution excludes bookkeeping, so the ledger adds up. Discovery + (firstPass +
				// lent − bookkeeping) + bookkeeping + left equals the credit, because left = rest
				// − firstPass − lent.
				long execution = firstPass + lent - plan.Bookkeeping;
				string line = discoveryLine + "; " + StructuralStageLine(8, rowsBefore) + "; " + StructuralStageLine(9, rowsBefore) + "; "
					+ Names[10] + " and " + Names[11]
					+ " not run (named boundary: the folded structural stages S2 regions and S4 regions wait for the fold composition contract); first pass "
					+ FormatUnits(firstPass) + " (" + Names[8] + " " + FormatUnits(firstEight) + " of " + FormatUnits(firstGrant) + ", " + Names[9] + " " + FormatUnits(firstNine)
					+ "; bookkeeping " + FormatUnits(firstBookkeeping) + ", " + FormatUnits(plan.Proved) + " descriptor count(s) left out on proof); "
					+ lending + "; execution " + FormatUnits(execution) + ", bookkeeping " + FormatUnits(plan.Bookkeeping) + ", left " + FormatUnits(left) + "; "
					+ bestLine + "; ledger of the structural credit: discovery " + FormatUnits(discovery) + " + execution " + FormatUnits(execution)
					+ " + bookkeeping " + FormatUnits(plan.Bookkeeping) + " + left " + FormatUnits(left) + " = " + FormatUnits(credit);
				// The charged total equals credit minus left.
				return (best, discovery + firstPass + lent, line, false);
			}

			/// <summary>
			/// Runs one stage once over every descriptor, opening each unit and slicing what is
			/// left. It returns the units spent.
			/// </summary>
			private long StructuralFirstPass(int stage, long units, Schedule plan, ref Result? best)
			{
				long left = units;
				for (int index = 0; index < Descriptors.Count; index++)
				{
					SizeDescriptor descriptor = Descriptors[index];
					if (Latched || _token.IsCancellationRequested)
					{
						Latched = true;
						Units.Add(new UnitRow(Names[stage], index, descriptor, UnitOutcome.Unreached, 0L, 0L, 0, "cancellation latched before the unit opened"));
						// Once latched, each later descriptor also gets an Unreached row, so every
						// index has a row.
						continue;
					}
					int opened = Open(plan, stage, index, ref left);
					long slice = SliceOf(left, opened);
					if (slice == 0L)
					{
						UnitOutcome outcome;
						string detail;
						if (left > 0L)
						{
							outcome = UnitOutcome.UnitUnfunded;
							detail = "a slice of 0 units";
						}
						else
						{
							outcome = UnitOutcome.Unreached;
							detail = "the stage's work ended";
						}
						// Under plan.Second, unfunded and unreached units are deferred so
						// StructuralLend can start them. Otherwise they get rows right away.
						if (plan.Second)
						{
							plan.Defer(stage, index, outcome, detail);
						}
						else
						{
							Units.Add(new UnitRow(Names[stage], index, descriptor, outcome, 0L, 0L, 0, detail));
						}
					}
					else
					{
						Result? result = RunUnit(stage, index, descriptor, DOf(stage), slice, opened, ref left, plan);
						if (result != null && (best == null || result.Key.CompareTo(best.Key) < 0))
						{
							best = result;
						}
					}
				}
				return units - left;
			}

			/// <summary>
			/// Repeatedly lends the whole pool to the never-started units of stages 8 and 9. It
			/// returns the units spent (bookkeeping plus work), the pool left and a line. The loop
			/// ends when no stage is eligible, on cancellation, when a sweep's bookkeeping cannot
			/// be paid, or when a sweep starts nothing.
			/// </summary>
			private (long, long, string) StructuralLend(Schedule plan, long pool, ref Result? best)
			{
				int neverStarted = plan.NeverStarted;
				int sweeps = 0;
				int started = 0;
				long spent = 0L;
				int[] stages = { 8, 9 };
				string ended;
				while (true)
				{
					List<int> eligible = stages.Where(stage => LendEligible(plan, stage)).ToList();
					if (eligible.Count == 0)
					{
						ended = "no never-started unit is eligible";
						break;
					}
					if (Latched || _token.IsCancellationRequested)
					{
						Latched = true;
						ended = "cancellation latched";
						break;
					}
					// A sweep costs one per eligible stage plus one per never-started unit. For
					// example, 2 unstarted units in stage 8 and 1 in stage 9 cost 2 + 3 = 5.
					long sweep = eligible.Count + eligible.Sum(stage => LendCost(plan, stage));
					if (sweep > pool)
					{
						ended = "BookkeepingUnfunded: a sweep needs " + FormatUnits(sweep) + " units and the pool holds " + FormatUnits(pool);
						break;
					}
					pool -= sweep;
					plan.Bookkeeping += sweep;
					spent += sweep;
					sweeps++;
					// The whole pool is handed out. Each unit's unspent units flow back into the
					// pool for the next sweep.
					long lent = pool;
					pool = 0L;
					bool any = false;
					for (int o = 0; o < eligible.Count; o++)
					{
						int stage = eligible[o];
						// The pool is split evenly, with the remainder going to the first stages.
						// For example, 7 units over two stages gives shares of 4 and 3. The same
						// split is then applied across the stage's units.
						long share = lent / eligible.Count + (o < lent % eligible.Count ? 1 : 0);
						List<int> unstarted = plan.Unstarted[stage].ToList();
						for (int s = 0; s < unstarted.Count; s++)
						{
							long slice = share / unstarted.Count + (s < share % unstarted.Count ? 1 : 0);
							// A unit whose slice rounds to zero stays unstarted and can be funded
							// in a later sweep.
							if (slice == 0L)
							{
								continue;
							}
							int unit = unstarted[s];
							// The unstarted list was copied above, so removing the unit here does
							// not disturb the loop. It also leaves the deferred outcomes.
							plan.Unstarted[stage].Remove(unit);
							plan.Deferred.Remove((stage, unit));
							any = true;
							started++;
							long left = slice;
							Result? result = RunUnit(stage, unit, Descriptors[unit], DOf(stage), slice, 1, ref left, plan);
							UnitRow last = Units[Units.Count - 1];
							// Relies on RunUnit having appended the unit's row, and adds the
							// lending note to that last row.
							Units[Units.Count - 1] = last with { Detail = last.Detail + "; started by lending with " + FormatUnits(slice) + " units" };
							spent += slice - left;
							pool += left;
							if (result != null && (best == null || result.Key.CompareTo(best.Key) < 0))
							{
								best = result;
							}
						}
					}
					if (!any)
					{
						ended = "a sweep started no unit (the pool held " + FormatUnits(lent) + ")";
						break;
					}
				}
				// Every unit still unstarted gets a row with its deferred outcome and the reason
				// lending ended. The lists are then cleared.
				foreach (int stage in stages)
				{
					if (plan.Unstarted.TryGetValue(stage, out List<int>? unstarted))
					{
						foreach (int unit in unstarted)
						{
							var (outcome, detail) = plan.Deferred[(stage, unit)];
							Units.Add(new UnitRow(Names[stage], unit, Descriptors[unit], outcome, 0L, 0L, 0,
								detail + "; work-slices/2: not started by the structural stages' lending (" + ended + ")"));
						}
						unstarted.Clear();
					}
				}
				string line = "structural lending " + (neverStarted == 0 ? "inactive" : "active") + ": " + FormatUnits(neverStarted)
					+ " never-started unit(s), " + FormatUnits(started) + " started over " + FormatUnits(sweeps) + " sweep(s), ended: " + ended;
				return (spent, pool, line);
			}

			/// <summary>
			/// Reads the region split tables and appends two extra positions to the role rows, then
			/// walks them with the combined clashes. Running out of slice gives an Interrupted
			/// tuple. Null means the tables do not apply and the caller goes on.
			/// </summary>
			private (UnitOutcome, long, int, Result?, string)? RegionSplitPass(int stage, int index, Dyadic d, int floor, int[][] ranks, ImmutableArray<(int, int, int, int)> clashes, long slice, ref long used, ref int proposals, ref Result? best)
			{
				if (slice - used <= 0L)
				{
					return (UnitOutcome.Interrupted, used, proposals, best, "the slice ended before region-split-across/1's pass");
				}
				var budget = new StageBudget(slice - used, _token);
				RegionSplitTable? table = StructuralProducer.RegionSplitTables(_request.Request, budget);
				used += budget.Spent;
				if (table == null)
				{
					return (UnitOutcome.Interrupted, used, proposals, best, "the slice ended while region-split-across/1 read its tables");
				}
				// The tables apply only when they have roles and the roles end exactly at the last
				// rank row.
				if (table.Roles == 0 || table.FirstRole + table.Roles != ranks.Length)
				{
					return null;
				}
				// One unit per rank row, two per role, and one per clash from either source. For
				// example, 5 rows, 2 roles and 3 + 1 clashes cost 5 + 4 + 4 = 13.
				long cost = ranks.Length + table.Roles * 2L + clashes.Length + table.Clashes.Length;
				// At least one unit must remain after the cost, so an exact fit also interrupts.
				if (slice - used <= cost)
				{
					return (UnitOutcome.Interrupted, used, proposals, best, "the slice ended while region-split-across/1 extended the role positions");
				}
				used += cost;
				int[][] extended = new int[ranks.Length][];
				for (int h = 0; h < ranks.Length; h++)
				{
					// Rows before FirstRole are kept as they are. With the refusal scope on, role
					// rows with a single rank are also kept. Every other role row gets the values
					// 4 and 5 appended.
					if (h < table.FirstRole || !_options.WithoutRegionRefusalScope && !RegionExtends(ranks[h]))
					{
						extended[h] = ranks[h];
					}
					else
					{
						int[] row = new int[ranks[h].Length + 2];
						ranks[h].CopyTo(row, 0);
						for (int j = 0; j < 2; j++)
						{
							row[ranks[h].Length + j] = 4 + j;
						}
						extended[h] = row;
					}
				}
				// The walk gets the original clashes followed by the table's clashes.
				return RegionWalk(stage, index, d, floor, extended, clashes.AddRange(table.Clashes), table.Sides, table.FirstRole, slice, ref used, ref proposals, ref best);
			}

			/// <summary>
			/// Narrows the rank rows under the region refusal scope, charging one unit per step. It
			/// returns false only when the slice runs out. With the scope disabled, nothing
			/// changes.
			/// </summary>
			private bool RegionScope(int held, IReadOnlyList<bool>? seen, int[][] ranks, long slice, ref long used, ref int hold, ref int skip)
			{
				if (_options.WithoutRegionRefusalScope)
				{
					return true;
				}
				// If the held row still has several ranks, it is replaced by the single rank 0 and
				// recorded in `hold`.
				if (held >= 0 && held < ranks.Length && RegionExtends(ranks[held]))
				{
					if (slice - used <= 0L)
					{
						return false;
					}
					used += 1L;
					// `new int[1]` holds one zero, so only the first position stays in that row.
					ranks[held] = new int[1];
					hold = held;
					return true;
				}
				// Without a `seen` list matching the rows, the scope cannot be applied and the
				// rows stay as they are.
				if (seen == null || seen.Count != ranks.Length)
				{
					return true;
				}
				// Finds the highest row that was seen and still has several ranks. If there is
				// none, `last` stays -2.
				int last = -2;
				for (int b = 0; b < ranks.Length; b++)
				{
					if (slice - used <= 0L)
					{
						return false;
					}
					used += 1L;
					if (seen[b] && RegionExtends(ranks[b]))
					{
						last = b;
					}
				}
				// `skip` keeps the lowest such bound over calls. For example, a skip of 3 and a
				// last of 1 gives 1, and a last of -2 always lowers skip to -2.
				if (skip < 0 || last < skip)
				{
					skip = last;
				}
				return true;
			}

			/// <summary>
			/// A row counts as extendable when it holds more than one rank.
			/// </summary>
			private static bool RegionExtends(int[] ranks)
			{
				return ranks.Length > 1;
			}
	}
}
