/*
 * Runs one search unit for a stage, level and split. It measures each sized node's need, builds or
 * reuses the size chain at that level and picks the assignment at the split. It then admits and
 * adapts that assignment into a context, and either hands off to a lane, structural or folded unit
 * or enumerates proposals over gap, spacing and arrangement. Every step is metered through Charge
 * against the unit's slice. Measurements, chains, admissions and adapt costs are cached on the Run
 * for reuse by later units; when a unit is materialized or replayed, the recorded cost of each
 * reused result is charged again, so the unit spends what it spent the first time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Search;
internal static partial class ThirdProfileSearch
    {
        private sealed partial class Run
        {
            /// <summary>
            /// Returns outcome, units used, proposals made, the best result and a reason; the
            /// reason is null only when the early pool check passes and the unit goes on to later
            /// steps.
            /// </summary>
            private (UnitOutcome, long, int, Result?, string?) Unit(int stage, int index, SizeDescriptor desc, Dyadic d, long slice, Schedule plan)
            {
                // Set only by the loose clearance screen's out parameter.
                bool cancelled = default;
                // Per-unit fields are reset before any early return, so a pruned or stopped unit
                // leaves no nogoods, level, stop flags or pool key from the previous unit.
                _nogoods.Clear();
                long used = 0L;
                Result? best = null;
                int proposals = 0;
                _level = desc.Level;
                _unitFloorStop = false;
                _placementBuilt = 0;
                _deferredStop = false;
                _poolKey = null;
                _poolEndsUnit = false;
                // The remembered pool refusal is checked before any measuring, so a pruned request
                // costs exactly one unit.
                string? pruned = PoolRequestPruned();
                if (pruned != null)
                {
                    if (!Charge(1L))
                    {
                        return Stopped("before the remembered lane-pool-bound/1 refusal was read");
                    }
                    return (UnitOutcome.PrecheckPruned, used, 0, null, pruned);
                }
                // Lane stages count as fresh too; materialize adds replay, and materializing makes
                // every cached result below charge its recorded cost again.
                bool fresh = IsNew(stage) || IsLane(stage);
                bool materialize = fresh || _replay;
                // When the level's chain already exists, a split past its end or an already
                // reached assignment is rejected here for free, before any measurement is charged;
                // replay skips this so it walks the same path as the first run.
                if (fresh && !_replay && _chains.TryGetValue(desc.Level, out var reached))
                {
                    if (desc.Split >= reached.Count)
                    {
                        // With a 4-step chain the message names step 3, the last valid split.
                        return (UnitOutcome.BeyondChainEnd, used, 0, null, ChainAt(desc.Level) + " ends at step " + (reached.Count - 1).ToString(CultureInfo.InvariantCulture));
                    }
                    if (_assignments.Contains((stage, AssignmentKey(reached[desc.Split]))))
                    {
                        return (UnitOutcome.Duplicate, used, 0, null, "the assignment equals one already reached in this stage");
                    }
                }
                if (_textBox)
                {
                    // Text boxes measure through TextNeeds; an Interrupted outcome goes through
                    // Stopped so the cut is recorded, while any other outcome returns as it
                    // stands.
                    UnitOutcome? needs = TextNeeds(materialize, Charge, out string? reason);
                    if (needs.HasValue)
                    {
                        UnitOutcome outcome = needs.GetValueOrDefault();
                        if (outcome != UnitOutcome.Interrupted)
                        {
                            return (outcome, used, 0, null, reason);
                        }
                        return Stopped(reason);
                    }
                }
                else if (_sizes is ISyntheticSizeProvider synthetic)
                {
                    // Synthetic branch: needs are cached per node and level, so only the first
                    // unit at a level calls the provider.
                    foreach (NodeSpec node in _request.SizedNodes)
                    {
                        if (_needs.ContainsKey((node.Id, desc.Level)))
                        {
                            // A cached need costs nothing unless the unit is materialized, when
                            // the provider call is charged again.
                            if (materialize && !Charge(ProviderCallUnits))
                            {
                                return Stopped("before the provider call for node " + node.Id.Value + ", opened again");
                            }
                            continue;
                        }
                        if (!Charge(ProviderCallUnits))
                        {
                            return Stopped("before the provider call for node " + node.Id.Value);
                        }
                        (Dyadic, Dyadic)? need;
                        // A content provider also supplies line data, stored beside the need; a
                        // plain synthetic provider gives only the width and height.
                        if (_sizes is IContentNeedProvider content)
                        {
                            ScriptedNeed? scripted = content.Need(_context, node.Id, desc.Level);
                            need = scripted != null ? (scripted.Width, scripted.Height) : null;
                            if (scripted != null)
                            {
                                _lines[(node.Id, desc.Level)] = scripted.Lines;
                            }
                        }
                        else
                        {
                            need = synthetic.Need(_request, node.Id, desc.Level);
                        }
                        if (!need.HasValue)
                        {
                            // The first node without a need ends the unit, and the nodes after it
                            // stay unqueried.
                            return (UnitOutcome.MissingMeasurement, used, 0, null, "no need pair for node " + node.Id.Value + " at level " + desc.Level.ToString(CultureInfo.InvariantCulture) + "; the flow-span precheck is deferred and prunes nothing");
                        }
                        _needs[(node.Id, desc.Level)] = need.GetValueOrDefault();
                    }
                }
                else
                {
                    // Native branch: each unit level is mapped to a query level, so units whose
                    // levels map to the same query level share one answer.
                    INativeSizeSource source = (INativeSizeSource)_sizes;
                    UnitMeter meter = new UnitMeter(Charge);
                    List<NodeId> missing = new List<NodeId>();
                    foreach (NodeSpec node in _request.SizedNodes)
                    {
                        int level = NativeSizeProvider.LevelOf(_context, node.Id, desc.Level);
                        // A query counts as made whether it answered or came back empty, and
                        // either way its recorded cost is charged again on materialize.
                        bool queried = _needs.ContainsKey((node.Id, level)) || _missingNeeds.Contains((node.Id, level));
                        if (materialize && queried && !Charge(_needCost.GetValueOrDefault((node.Id, level))))
                        {
                            return Stopped("before the need query for node " + node.Id.Value + ", opened again");
                        }
                        // An answer found under the query level is copied to this unit's level;
                        // lines and blocks were stored with it, so their indexers find the
                        // entries.
                        if (_needs.TryGetValue((node.Id, level), out var shared))
                        {
                            _needs[(node.Id, desc.Level)] = shared;
                            _lines[(node.Id, desc.Level)] = _lines[(node.Id, level)];
                            _blocks[(node.Id, desc.Level)] = _blocks[(node.Id, level)];
                        }
                        else if (_missingNeeds.Contains((node.Id, level)))
                        {
                            missing.Add(node.Id);
                        }
                        else
                        {
                            // The meter charges through Charge, which updates used, so the
                            // difference after the call is this query's cost; it is recorded even
                            // for an empty answer.
                            long before = used;
                            NativeNeed? answer;
                            try
                            {
                                answer = source.Need(_context, _request, node.Id, level, meter);
                            }
                            catch (UnitMeter.Ended)
                            {
                                return Stopped("before the need query for node " + node.Id.Value);
                            }
                            _needCost[(node.Id, level)] = used - before;
                            if (answer != null)
                            {
                                // Stored under both keys, so a later unit whose level maps to the
                                // same query level finds it through the shared branch above.
                                _needs[(node.Id, level)] = _needs[(node.Id, desc.Level)] = (answer.Width, answer.Height);
                                _lines[(node.Id, level)] = _lines[(node.Id, desc.Level)] = answer.Lines;
                                _blocks[(node.Id, level)] = _blocks[(node.Id, desc.Level)] = answer.Block;
                            }
                            else
                            {
                                // Empty answers are remembered so the query is not repeated, but
                                // every node lacking an answer is collected before the unit
                                // returns.
                                _missingNeeds.Add((node.Id, level));
                                missing.Add(node.Id);
                            }
                        }
                    }
                    // Unlike the synthetic branch, all missing nodes are gathered first and the
                    // count is reported with the first one named.
                    if (missing.Count > 0)
                    {
                        return (UnitOutcome.MissingMeasurement, used, 0, null, "no answered need at level " + desc.Level.ToString(CultureInfo.InvariantCulture) + " for " + missing.Count.ToString(CultureInfo.InvariantCulture) + " node(s), first " + missing[0].Value + "; their intents go to the missing-query file; the flow-span precheck is deferred and prunes nothing");
                    }
                }
                if (_textBox)
                {
                    // Text boxes build their class table instead of a chain; a non-null result is
                    // a stop reason.
                    string? table = ClassTable(materialize, Charge);
                    if (table != null)
                    {
                        return Stopped(table);
                    }
                }
                else if (!_chains.ContainsKey(desc.Level))
                {
                    // Building a chain is charged one unit per ordered pair of sized nodes: 5
                    // nodes cost 25, and zero nodes still cost 1 through Math.Max.
                    long cells = (long)_request.SizedNodes.Length * _request.SizedNodes.Length;
                    if (!Charge(Math.Max(1L, cells)))
                    {
                        return Stopped("while the chain at level " + desc.Level.ToString(CultureInfo.InvariantCulture) + " was built");
                    }
                    // The ratio flag selects which chain builder fills the level; the chain is
                    // built once per level and kept for later units.
                    _chains[desc.Level] = (_ratio ? RatioChain(desc.Level) : Chain(desc.Level));
                }
                else if (materialize)
                {
                    // A materialized unit pays the same pair count again for the cached chain.
                    if (!Charge(Math.Max(1L, (long)_request.SizedNodes.Length * _request.SizedNodes.Length)))
                    {
                        return Stopped("while the chain at level " + desc.Level.ToString(CultureInfo.InvariantCulture) + " was opened again");
                    }
                }
                List<Dictionary<NodeId, (Dyadic, Dyadic)>> chain = _chains[desc.Level];
                // Repeated here because the early check ran only for fresh, non-replay units on an
                // existing chain.
                if (desc.Split >= chain.Count)
                {
                    return (UnitOutcome.BeyondChainEnd, used, 0, null, ChainAt(desc.Level) + " ends at step " + (chain.Count - 1).ToString(CultureInfo.InvariantCulture));
                }
                Dictionary<NodeId, (Dyadic, Dyadic)> assignment = chain[desc.Split];
                string assignmentKey = AssignmentKey(assignment);
                // The pair is added even during replay; only a non-replay unit treats an already
                // present pair as a duplicate.
                if (!_assignments.Add((stage, assignmentKey)) && !_replay)
                {
                    return (UnitOutcome.Duplicate, used, 0, null, "the assignment equals one already reached in this stage");
                }
                // The pool key is set only after the assignment is known, so the pool checks below
                // and later steps see this assignment.
                _poolKey = assignmentKey;
                if (PoolLearned)
                {
                    // Reading learned pool refusals costs one unit, paid before the check.
                    if (!Charge(1L))
                    {
                        return Stopped("before the remembered lane-pool-bound/1 refusals were read");
                    }
                    string? poolPruned = PoolAssignmentPruned(assignmentKey);
                    if (poolPruned != null)
                    {
                        return (UnitOutcome.PrecheckPruned, used, 0, null, poolPruned);
                    }
                }
                if (CarryApplies)
                {
                    // Units whose every proposal was refused at the request's own size are pruned
                    // by their (stage, index) pair.
                    HashSet<(int, int)>? carried = Carried;
                    if (carried != null && carried.Contains((stage, index)))
                    {
                        return (UnitOutcome.PrecheckPruned, used, 0, null, "grid-carry/1: every proposal of this unit was refused at the request's own size for a reason the scale does not change");
                    }
                }
                // Synthetic ratio branch: the assignment's sizes are admitted into a new context
                // and adapted once per assignment key, and the pair or a refusal is cached.
                if (_sizes is ISyntheticSizeProvider && _ratio)
                {
                    if (!_assigned.TryGetValue(assignmentKey, out var admitted))
                    {
                        Dictionary<NodeId, NodeSizing> sizings = new Dictionary<NodeId, NodeSizing>();
                        // Sizings are built only for node records; each record is tied to the
                        // sized node with the same id by ordinal comparison.
                        foreach (MeasurementRecord record in _context.Records.Where((MeasurementRecord r) => r.Kind == CarrierKind.Node))
                        {
                            NodeId nodeId = _request.SizedNodes.First((NodeSpec n) => string.Equals(n.Id.Value, record.Id, StringComparison.Ordinal)).Id;
                            if (_textBox)
                            {
                                sizings[nodeId] = TextSizing(nodeId, _request.KindOf(nodeId), assignment[nodeId]);
                                continue;
                            }
                            var (needWidth, needHeight) = _needs[(nodeId, desc.Level)];
                            // A node with cached line data uses the cached need and lines;
                            // otherwise the record's measured width, height and line count are
                            // used; either way the assignment gives the first two values.
                            sizings[nodeId] = (!_lines.TryGetValue((nodeId, desc.Level), out var lines)) ? new NodeSizing(assignment[nodeId].Item1, assignment[nodeId].Item2, record.MeasuredWidth, record.MeasuredHeight, record.LineCount) : new NodeSizing(assignment[nodeId].Item1, assignment[nodeId].Item2, needWidth, needHeight, lines);
                        }
                        Outcome<AdmittedContext> outcome = _context.WithNodeSizes(sizings);
                        if (!outcome.TryGetValue(out var ratioContext))
                        {
                            // A refusal is cached as null, so later units with this assignment
                            // return at once without admitting again.
                            _assigned[assignmentKey] = null;
                            return (UnitOutcome.AssignmentOutsideContext, used, 0, null, "the ratio assignment is not admitted: " + outcome.ToString());
                        }
                        // Adaptation gets the rest of the slice as its own budget; its spending is
                        // added to used directly rather than through Charge.
                        StageBudget budget = new StageBudget(slice - used, _token);
                        AdaptOutcome adaptation = ContextAdapter.Adapt(ratioContext, ConventionProfile.R9, AdmissionCapability.SharedInk, AdmissionOf(_options), budget);
                        used += budget.Spent;
                        if (adaptation.Refusal == AdaptRefusal.Interrupted)
                        {
                            // Latched is set only when the token was cancelled; an interruption
                            // without it means the slice ran out.
                            if (_token.IsCancellationRequested)
                            {
                                Latched = true;
                            }
                            return Stopped("while the ratio assignment's request was adapted");
                        }
                        // The adapt cost is recorded only once adaptation finishes uninterrupted,
                        // so a re-charge later matches a full run.
                        _adaptCost[assignmentKey] = budget.Spent;
                        AdaptedRequest? adapted = adaptation.Adapted;
                        // An unadapted request caches null, so this assignment is refused again
                        // without adapting.
                        admitted = adapted is null ? default((AdmittedContext, AdaptedRequest)?) : (ratioContext, adapted);
                        _assigned[assignmentKey] = admitted;
                        if (!admitted.HasValue)
                        {
                            return (UnitOutcome.AssignmentOutsideContext, used, 0, null, "the ratio assignment's request is not adapted: " + adaptation.Refusal.ToString() + " " + adaptation.Detail);
                        }
                    }
                    else
                    {
                        // A cached assignment costs nothing unless materialized; one refused at
                        // admission has no recorded cost and charges 0.
                        if (materialize && !Charge(_adaptCost.GetValueOrDefault(assignmentKey, 0L)))
                        {
                            return Stopped("while the ratio assignment's request was adapted again");
                        }
                        if (!admitted.HasValue)
                        {
                            return (UnitOutcome.AssignmentOutsideContext, used, 0, null, "the ratio assignment was refused when first reached");
                        }
                    }
                    // The admitted context and the controlled adapted request become the unit's
                    // working pair for everything below.
                    _ctx = admitted.Value.Item1;
                    _ad = Controlled(admitted.Value.Item2);
                }
                else if (_sizes is ISyntheticSizeProvider)
                {
                    // Synthetic non-ratio branch: no new context is built, so every node in the
                    // assignment must equal its size in the admitted request exactly.
                    foreach (var (nodeId, (width, height)) in assignment)
                    {
                        var admittedSize = _request.Sizes.Nodes[nodeId];
                        if (admittedSize.Width != width || admittedSize.Height != height)
                        {
                            return (UnitOutcome.AssignmentOutsideContext, used, 0, null, "node " + nodeId.Value + " is " + width.ToFractionString() + " x " + height.ToFractionString() + " in this assignment and " + admittedSize.Width.ToFractionString() + " x " + admittedSize.Height.ToFractionString() + " in the admitted context");
                        }
                    }
                    // The run's own context and request are used unchanged.
                    _ctx = _context;
                    _ad = Controlled(_request);
                }
                else
                {
                    // Native branch: header brackets are measured once per run and kept; the
                    // meter's Ended exception becomes a stop.
                    if (_headerSizes == null)
                    {
                        try
                        {
                            var (sizes, detail) = HeaderBrackets((INativeSizeSource)_sizes, new UnitMeter(Charge));
                            if (sizes == null)
                            {
                                return (UnitOutcome.MissingMeasurement, used, 0, null, detail);
                            }
                            _headerSizes = sizes;
                        }
                        catch (UnitMeter.Ended)
                        {
                            return Stopped("in the header bracket");
                        }
                    }
                    if (!_assigned.TryGetValue(assignmentKey, out var admitted))
                    {
                        // GatedSizing turns each assignment entry into a node sizing; the header
                        // sizes and label widths go in with them.
                        Outcome<AdmittedContext> outcome = _context.WithNativeSizes(assignment.ToDictionary((KeyValuePair<NodeId, (Dyadic, Dyadic)> kv) => kv.Key, GatedSizing), _headerSizes, LabelWidths);
                        if (!outcome.TryGetValue(out var nativeContext))
                        {
                            // As in the ratio branch, the refusal is cached as null for later
                            // units with this assignment.
                            _assigned[assignmentKey] = null;
                            return (UnitOutcome.AssignmentOutsideContext, used, 0, null, "the assignment is not admitted: " + outcome.ToString());
                        }
                        // Same adaptation flow as the ratio branch: own budget from the rest of
                        // the slice, spending added to used, cost and result cached.
                        StageBudget budget = new StageBudget(slice - used, _token);
                        AdaptOutcome adaptation = ContextAdapter.Adapt(nativeContext, ConventionProfile.R9, AdmissionCapability.SharedInk, AdmissionOf(_options), budget);
                        used += budget.Spent;
                        if (adaptation.Refusal == AdaptRefusal.Interrupted)
                        {
                            if (_token.IsCancellationRequested)
                            {
                                Latched = true;
                            }
                            return Stopped("while the assignment's request was adapted");
                        }
                        _adaptCost[assignmentKey] = budget.Spent;
                        AdaptedRequest? adapted = adaptation.Adapted;
                        admitted = adapted is null ? default((AdmittedContext, AdaptedRequest)?) : (nativeContext, adapted);
                        _assigned[assignmentKey] = admitted;
                        if (!admitted.HasValue)
                        {
                            return (UnitOutcome.AssignmentOutsideContext, used, 0, null, "the assignment's request is not adapted: " + adaptation.Refusal.ToString() + " " + adaptation.Detail);
                        }
                    }
                    else
                    {
                        if (materialize && !Charge(_adaptCost.GetValueOrDefault(assignmentKey, 0L)))
                        {
                            return Stopped("while the assignment's request was adapted again");
                        }
                        if (!admitted.HasValue)
                        {
                            return (UnitOutcome.AssignmentOutsideContext, used, 0, null, "the assignment was refused when first reached");
                        }
                    }
                    _ctx = admitted.Value.Item1;
                    _ad = Controlled(admitted.Value.Item2);
                }
                // Lane, structural and folded units hand off here with the prepared context, and
                // none of them runs the flow-span precheck below.
                if (IsLane(stage))
                {
                    return LaneUnit(stage, index, d, slice, used, plan);
                }
                if (FrontierOf(stage) == 1)
                {
                    return StructuralUnit(stage, index, d, slice, used, plan);
                }
                if (Folded(stage))
                {
                    return FoldedUnit(stage, index, d, slice, used, plan);
                }
                // The precheck is charged one unit per edge and node plus one: 4 edges and 6 nodes
                // cost 11.
                if (!Charge(_request.Request.Edges.Length + _request.Request.Nodes.Length + 1))
                {
                    return Stopped("in the flow-span precheck");
                }
                string? spanReason = FlowSpanPrecheck(d, fresh);
                if (spanReason != null)
                {
                    return (UnitOutcome.PrecheckPruned, used, 0, null, spanReason);
                }
                // The loose clearance screen runs only under this profile, when it is not switched
                // off and the adapted sizes carry a loose scene.
                if (_options.Profile == "link-compact-lanes/4" && !_options.WithoutLooseClearanceScreen && _ad.Sizes.Loose is LooseScene loose)
                {
                    StageBudget looseBudget = new StageBudget(slice - used, _token);
                    // The screen spends from its own budget drawn from the rest of the slice;
                    // cancelled reports an interruption, and a non-null result prunes the unit.
                    string? clearance = loose.LabelClearanceShort(d, looseBudget, "the unfolded unit ends before any proposal is built", out cancelled);
                    used += looseBudget.Spent;
                    if (cancelled)
                    {
                        if (_token.IsCancellationRequested)
                        {
                            Latched = true;
                        }
                        return Stopped("in loose-clearance-screen/1");
                    }
                    if (clearance != null)
                    {
                        return (UnitOutcome.PrecheckPruned, used, 0, null, clearance);
                    }
                }
                best = null;
                proposals = 0;
                // Fresh units cover only the tree-wave range of arrangements, while others cover 0
                // up to the arrangement count.
                int first = (fresh ? TreeWaveStart : 0);
                int end = (fresh ? TreeWaveEnd : _arrangements);
                // The gap count also sets the completion threshold of the role and fork waves, 2
                // gaps times 2 spacings.
                GapAlternative[] gaps = new GapAlternative[2]
                {
                    GapAlternative.Gmin,
                    GapAlternative.Groom
                };
                // Each wave counts a unit once when it enters it, and once more when every gap and
                // spacing judged all of it.
                bool rolesEntered = false, forksEntered = false;
                int rolesJudged = 0, forksJudged = 0;
                // Proposals are tried gap by gap, then spacing by spacing, then arrangement by
                // arrangement, giving 4 passes over the arrangement range.
                for (int i = 0; i < gaps.Length; i++)
                {
                    GapAlternative gap = gaps[i];
                    SpacingPolicy[] spacings = new SpacingPolicy[2]
                    {
                        SpacingPolicy.UniformRequiredGap,
                        SpacingPolicy.PerPairMinimum
                    };
                    for (int j = 0; j < spacings.Length; j++)
                    {
                        SpacingPolicy spacing = spacings[j];
                        for (int k = first; k < end; k++)
                        {
                            // Fresh units hand the roles arrangement to the roles wave; it returns
                            // only when the unit ends, and otherwise the loop goes on to the next
                            // arrangement.
                            if (fresh && k == RolesStart)
                            {
                                var roles = RolesWave(gap, spacing, k);
                                if (roles.HasValue)
                                {
                                    return roles.Value;
                                }
                                continue;
                            }
                            // Likewise the fork arrangement goes to the fork wave, which returns a
                            // value only when the unit ends.
                            if (fresh && k == ForkStart)
                            {
                                var fork = ForkWave(gap, spacing, k);
                                if (fork.HasValue)
                                {
                                    return fork.Value;
                                }
                                continue;
                            }
                            // Arrangements marked as already proven over capacity are skipped for
                            // one unit each, and each skip is recorded; the bounds check keeps
                            // arrangements past the marked range from being skipped.
                            if (fresh && k - TreeWaveStart < TreeProofCovered.Length && TreeProofCovered[k - TreeWaveStart])
                            {
                                if (!Charge(1L))
                                {
                                    // This interruption is built here rather than through Stopped,
                                    // and it names the arrangement that was not skipped.
                                    return (UnitOutcome.Interrupted, used, proposals, best, (Latched ? "cancelled" : "the slice ended") + " at arrangement " + k.ToString(CultureInfo.InvariantCulture) + ", before its over-capacity proof skip");
                                }
                                TreeProofSkipped.Add(k);
                                TreeProofSkips++;
                                continue;
                            }
                            // Only fresh units from PlacementStart on place, and only a placing
                            // proposal gets a row family.
                            bool placing = fresh && k >= PlacementStart;
                            RowReach? family = (placing ? new RowReach(LeastPlace(ReturnFamily), true) : null);
                            int sinkRows = 0;
                            // sinkRows is reread after each proposal from the family's
                            // alternatives, so a first proposal that opens 2 alternatives makes
                            // the loop run rows 0, 1 and 2; without a family it stays 0 and one
                            // proposal is made.
                            for (int rows = 0; rows <= sinkRows; rows++)
                            {
                                ProposalSlot slot = new ProposalSlot(d, gap, spacing, k, 0)
                                {
                                    SinkRows = rows
                                };
                                if (placing && rows > 0)
                                {
                                    SinkRowsBuilt++;
                                }
                                StructuralProposal proposal;
                                // A non-null result from Propose ends the unit with that result.
                                var proposed = Propose(slot, placing, family, out proposal, true);
                                if (family != null)
                                {
                                    sinkRows = family.Alternatives;
                                }
                                if (proposed.HasValue)
                                {
                                    return proposed.Value;
                                }
                            }
                            if (family != null)
                            {
                                // The family's counted places are added only after all its rows
                                // were tried.
                                NormalPlacesCounted += family.CountedPlaces;
                            }
                            // A deferred stop set during the proposals is honoured after the
                            // arrangement finishes, not in the middle of its rows.
                            if (_deferredStop)
                            {
                                return Deferred(null);
                            }
                        }
                    }
                }
                // Reached only when every gap, spacing and arrangement ran without ending the
                // unit.
                return (UnitOutcome.Exhausted, used, proposals, best, (best != null) ? ("best with " + best.Key.Crossings.ToString(CultureInfo.InvariantCulture) + " crossing(s)") : "no eligible drawing");

                // The unit's state as its scope holds it: the scope's rules spend, cut, size and
                // propose, and what they change is read back into the unit.
                UnitScope Scope() => new UnitScope { run = this, slice = slice, used = used, desc = desc, proposals = proposals, best = best, stage = stage, index = index, d = d };
                // Copies the scope's spending, proposal count and best result back into the unit's
                // locals and passes the value through.
                T Back<T>(UnitScope scope, T value)
                {
                    used = scope.used;
                    proposals = scope.proposals;
                    best = scope.best;
                    return value;
                }
                // Every metered step goes through this, so used stays current for the cost
                // differences and budgets computed above.
                bool Charge(long k)
                {
                    var scope = Scope();
                    return Back(scope, scope.Spend(k));
                }
                (UnitOutcome, long, int, Result?, string) Stopped(string? where) => Scope().Cut(where ?? "");
                (UnitOutcome, long, int, Result?, string) Deferred(string? note) => Scope().Stop(note);
                // Used by the native admission to size each assignment entry through the scope's
                // rules.
                NodeSizing GatedSizing(KeyValuePair<NodeId, (Dyadic, Dyadic)> kv) => Scope().SizingOf(kv);
                (UnitOutcome, long, int, Result?, string)? Propose(ProposalSlot slot, bool placing, RowReach? reach, out StructuralProposal built, bool ceiling)
                {
                    var scope = Scope();
                    return Back(scope, scope.ProposeAttached(slot, placing, reach, out built, ceiling));
                }
                // Wave 11 at its arrangement: every joint role vector over the laned decisions'
                // role counts in odometer order, each with the sink rows its first proposal opens.
                (UnitOutcome, long, int, Result?, string)? RolesWave(GapAlternative gap, SpacingPolicy spacing, int k)
                {
                    // The wave is counted once per unit on entry, however many gap and spacing
                    // pairs call it.
                    if (!rolesEntered) { rolesEntered = true; RoleWaveUnits++; }
                    // Starts at the all-zero role vector; the vector's length is the number of
                    // role counts.
                    var roles = new int[RoleCounts.Length];
                    do
                    {
                        var vector = new OrdinalVector([.. roles]);
                        RoleVectorsReached++;
                        // Rows are offered only when there are role sinks; the two callbacks count
                        // built rows and vectors whose first proposal opened none.
                        if (Wave(new ProposalSlot(d, gap, spacing, k, 0) { Roles = vector }, RoleSinkCount > 0,
                                () => RoleRowsBuilt++, () => RoleVectorsBeforeRows++) is { } ended)
                        {
                            // Only the first vector that ended a unit is recorded; later ones
                            // leave the note as it is.
                            RoleFirstNotReached ??= "wave 11 first not reached: role vector " + RoleName(vector);
                            return ended;
                        }
                    } while (NextVector(roles, RoleCounts));
                    // Completion counts only when all 4 gap and spacing pairs judged every vector
                    // without ending the unit.
                    if (++rolesJudged == 2 * gaps.Length) RoleWaveCompleted++;
                    return null;
                }
                // Wave 12 at its arrangement: every bus-fork choice of the eligible roots, jointly
                // with every site of the offered incoming participants, in odometer order.
                (UnitOutcome, long, int, Result?, string)? ForkWave(GapAlternative gap, SpacingPolicy spacing, int k)
                {
                    // Counted once per unit on entry, like the roles wave.
                    if (!forksEntered) { forksEntered = true; ForkWaveUnits++; }
                    int roots = ForkRoots.Count;
                    // Each eligible root gets 2 choices, followed by each incoming participant's
                    // site count: 2 roots and one participant with 3 sites give counts 2, 2, 3 and
                    // 12 vectors.
                    var counts = Enumerable.Repeat(2, roots).Concat(IncomingSizes).ToArray();
                    var choice = new int[counts.Length];
                    do
                    {
                        ForkVectorsReached++;
                        if (IncomingSizes.Count > 0) IncomingSitesReached++;
                        // The first entries of the choice vector form the fork choices and the
                        // rest the incoming sites.
                        var slot = new ProposalSlot(d, gap, spacing, k, 0)
                        {
                            Forks = new OrdinalVector([.. choice.Take(roots)]),
                            Incoming = new OrdinalVector([.. choice.Skip(roots)]),
                        };
                        // Rows are offered when there are placement sinks; this wave counts no
                        // rows through the callbacks.
                        if (Wave(slot, PlacementSinks.Count > 0, () => { }, () => { }) is { } ended)
                        {
                            ForkFirstNotReached ??= "wave 12 first not reached: forks " + string.Join(",", choice.Take(roots))
                                + ", incoming " + string.Join(",", choice.Skip(roots));
                            return ended;
                        }
                    } while (NextVector(choice, counts));
                    // Complete once all 4 gap and spacing pairs judged every choice.
                    if (++forksJudged == 2 * gaps.Length) ForkWaveCompleted++;
                    return null;
                }
                // One wave slot and the sink rows its first proposal opens; a non-null result ends
                // the unit.
                (UnitOutcome, long, int, Result?, string)? Wave(ProposalSlot slot, bool rowsOffered, Action rowBuilt, Action beforeRows)
                {
                    // A fresh row family for each slot, so the alternatives counted belong to this
                    // slot alone.
                    var family = new RowReach(LeastPlace(ReturnFamily), true);
                    int sinkRows = 0;
                    for (int rows = 0; rows <= sinkRows; rows++)
                    {
                        if (rows > 0) rowBuilt();
                        var proposed = Propose(slot with { SinkRows = rows }, true, family, out _, true);
                        if (proposed.HasValue)
                            return proposed.Value;
                        // Without rows offered the loop stops after the first proposal; with them,
                        // the family's alternatives set how many rows follow.
                        sinkRows = rowsOffered ? family.Alternatives : 0;
                        // Counts a slot whose rows were offered but whose first proposal opened
                        // none.
                        if (rows == 0 && rowsOffered && sinkRows == 0) beforeRows();
                    }
                    // A deferred stop seen after the slot ends the unit through Deferred;
                    // otherwise null lets the wave go on.
                    return _deferredStop ? Deferred(null) : null;
                }
            }
        }
    }
