/*
 * Assigns shapes and roles to decision branches. Bend helpers set licensed shapes and log each
 * licence they use in _used, which LicensedBend later searches. Ladders finds decisions whose two
 * same-lane branches converge on one terminal, and collects pendant entries and starting column
 * links into shared collections. ColumnLinks then narrows those links to straight Across edges
 * using the ladders and pendants that Ladders filled, and may nest pendant columns in three-way
 * regions. ThreeWay, EntryPreference and Tees handle three-way decisions and tee pairs, and report
 * unsupported cases as Failure.
 */
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Candidate;

public static partial class StructuralProducer
{
    private sealed partial class Run
    {
        /// <summary>
        /// The shape depends on the licence kind and, for strict alternate paths, on any forced
        /// departure side stored for the (target, edge) pair. The sign is +1 toward Right and -1
        /// otherwise.
        /// </summary>
        private void StructuralBend(EdgePlan p, Side toward, BendLicence licence)
        {
            var mult = toward == Side.Right ? +1 : -1;
            // Any licence other than a strict alternate path gives the down-then-side shape leaving
            // by the side opposite the bend.
            if (licence.Kind != BendLicenceKind.StrictAlternatePath)
            {
                // RX-I2/RX-I1 (r11/1): a side decision entered from its near side leaves by the same side.
                Set(p, Shape.DownSide, Side.Bottom, Opposite(toward), mult);
            }
            else if (!_forced.TryGetValue((p.Spec.To, p.Spec.Id), out var depart) || depart == Side.Top)
            {
                Set(p, Shape.SideDown, toward, Side.Top, mult); // RX-G1 (r11/1): side decisions depart Down
            }
            else if (depart == Opposite(toward))
            {
                Set(p, Shape.LicensedNearSide, toward, depart, mult); // RX-I1 (r11/1)
            }
            else if (depart == toward)
            {
                Set(p, Shape.LicensedFarSide, toward, depart, mult); // RX-I2 (r11/1)
            }
            else
            {
                // Reached only when the forced departure is none of Top, toward or its opposite,
                // for example Bottom. No licensed shape covers that case.
                throw new Failure("UnsupportedEdgeShape", $"edge {p.Spec.Id.Value} has no declared licensed shape from {toward} of {p.Spec.From.Value} into {depart} of {p.Spec.To.Value}");
            }

            // Runs after every successful Set above, so LicensedBend will report this edge. A
            // thrown Failure skips the record.
            _used.Add(new(licence, p.Spec.Id));
        }

        /// <summary>
        /// The bend dictionary is read only when _v4 holds. Edges without an entry, or with any
        /// other licence kind, give false.
        /// </summary>
        private bool StrictBend(EdgeId e) => _v4 && _structuralBends!.TryGetValue(e, out var b) && b.Kind == BendLicenceKind.StrictAlternatePath;

        private static bool SideBend(Shape s) => s is Shape.SideDown or Shape.LicensedNearSide or Shape.LicensedFarSide;

        /// <summary>
        /// Null unless v4 applies and d has a space bend. Then the node equal to _secondShape bends
        /// Right and any other bends Left.
        /// </summary>
        private Side? SpaceSide(NodeId d) => _v4 && _spaceBends!.ContainsKey(d) ? d.Equals(_secondShape) ? Side.Right : Side.Left : null;

        private void SpaceBend(EdgePlan p, Side side)
        {
            Set(p, Shape.SideDown, side, Side.Top, side == Side.Right ? +1 : -1);
            // The licence is looked up by the edge's source, so the indexer throws if that source
            // has no space bend.
            _used.Add(new(_spaceBends![p.Spec.From], p.Spec.Id));
        }

        /// <summary>
        /// A linear scan of _used. Outside v4 it returns false even if records exist.
        /// </summary>
        private bool LicensedBend(EdgePlan p)
        {
            if (!_v4) return false;
            foreach (var u in _used)
                if (u.Bent.Equals(p.Spec.Id))
                    return true;

            return false;
        }

        private void ColumnLinks()
        {
            // Starts from the shared empty value and clears earlier nesting, so an early return
            // leaves no column links.
            _columnLinks = NoEdges;
            if (_pendants.Nested.Count > 0) _pendants.Nested.Clear();
            if (!SharedExits || _laned) return;
            _columnLinks = [];
            foreach (var id in LinkCandidates())
            {
                var e = _e[id];
                // The edge plan may be null here. Only edges already shaped Across whose two ends
                // share a lane stay column links.
                if (e is not null && e.Shape == Shape.Across && LaneOf(e.Spec.From) == LaneOf(e.Spec.To))
                    _columnLinks.Add(id);
            }
            // SE-R2: a pendant column nests inside a three-way region.
            if (_threeWay.Count > 0)
                NestPendantColumns();
        }

        private void NestPendantColumns()
        {
            var column = Columns().Column;
            // declared edges only, so the nesting (and any clearance drop) are the same whichever sink arrangement a convention adds
            foreach (var id in _pendants.Entries.Where(_columnLinks.Contains).OrderBy(i => i, EdgeId.Ordinal).ToList())
            {
                var entry = _e[id];
                var source = entry.Spec.From;
                foreach (var d in _req.Nodes.Select(n => n.Id).Where(_threeWay.Contains))
                {
                    _b.Step();
                    // Takes the first forward branch of the three-way decision that does not lead
                    // back to the pendant entry's source. If there is none, this pair adds
                    // nothing.
                    var side = ForwardOut(d).FirstOrDefault(p => p.Spec.To != source);
                    if (side is null) continue;
                    _columnLinks.Add(side.Spec.Id);
                    _pendants.Nested.Add((entry.Spec.To, side.Spec.To, entry.Sign));
                    Note($"SE-R2 nested {entry.Spec.To.Value}", $"pendant column of {entry.Spec.To.Value} inside the region of three-way decision {d.Value}; side branch {side.Spec.Id.Value} a column link beyond it");
                }
            }
        }

        private IEnumerable<EdgeId> LinkCandidates() =>
            _ladders.Values.SelectMany(l => l.Inner.Where(p => LaneOf(p.Spec.From) == LaneOf(l.Terminal)).Select(p => p.Spec.Id).Append(l.Region))
                .Concat(_pendants.Entries).Distinct().ToList();

        /// <summary>
        /// Always false outside v4. Under v4 a view decides through its SeriesParallel flag (not
        /// series-parallel means shared exits). Without a view, the request analysis must exist and
        /// report not series-parallel.
        /// </summary>
        private bool SharedExits => _v4 ? !View?.SeriesParallel ?? _req.Analysis is { IsSeriesParallel: false } : false;

        private Side AcrossSide(NodeId d, EdgePlan p)
        {
            // Faces the lane of the first branch leaving p's target for a different lane than d's.
            // If every branch stays in d's lane, the side depends on ExitOnlyBand.
            var lanes = ForwardOut(p.Spec.To).Select(q => LaneOf(q.Spec.To)).Where(l => l != LaneOf(d)).ToList();
            if (lanes.Count > 0)
                return Facing(LaneOf(d), lanes[0]);
            return ExitOnlyBand ? Side.Left : Side.Right;
        }

        /// <summary>
        /// True only when the view reserves some Right or Bottom side and no Left or Top side.
        /// </summary>
        private bool ExitOnlyBand => View is { } view && view.Reserved.Any(r => r.side is Side.Right or Side.Bottom) && !view.Reserved.Any(r => r.side is Side.Left or Side.Top);

        private void Ladders(NodeId? swapped)
        {
            // Resetting everything first means a run without shared exits keeps no ladders,
            // long-flow edges, links or pendants from an earlier call.
            _ladders = NoLadders; _longFlow = NoEdges; _columnLinks = NoEdges; _pendants = NoPendants;
            if (!SharedExits) return;
            _ladders = [];
            _longFlow = [];
            _columnLinks = [];
            _pendants = new();
            foreach (var d in _req.Nodes.Where(n => n.Kind == ShapeKind.Decision).Select(n => n.Id))
            {
                _b.Step();
                // The swapped decision, the outer node of the tee and three-way decisions never
                // head a ladder.
                if (d.Equals(swapped) || (_tee is { } tee && tee.outer.Equals(d)) || _threeWay.Contains(d)) continue;
                // SE-C1: the space decision shapes alongside its region; the outer/far-entry/forced-far ladder gives it nothing more
                if (SpaceSide(d) is not null) continue;
                // SE-C2: a decision keeping its declared Left/Right independent shape does not stand in a ladder
                if (PairSide(d) is not null) continue;
                // R-R4 (r11/1): while placing, a decision taking a role stands in no ladder
                if (Placing && LanedRoleOf(d) is not null) continue;
                var fwd = ForwardOut(d).Where(p => LaneOf(p.Spec.To) == LaneOf(d)).ToList();
                // A ladder needs exactly two branches staying in d's lane, and neither may enter a
                // three-way decision.
                if (fwd.Count != 2 || fwd.Any(p => _threeWay.Contains(p.Spec.To))) continue;
                foreach (var (entry, o) in new[] { (fwd[0], fwd[1]), (fwd[1], fwd[0]) })
                {
                    var t = entry.Spec.To;
                    var o2 = o.Spec.To;
                    // The entry's target t must lie strictly downstream of the other target o2.
                    // Both orderings are tried, but the reach test can pass for at most one of
                    // them, so each decision gets at most one ladder. For example, with d→t and
                    // d→o2 where o2→t, t becomes the terminal.
                    if (!(Reaches(o2, t) && !Reaches(t, o2))) continue;
                    // Inner edges are decision branches into t that come from somewhere inside
                    // o2's region, excluding d's own branch.
                    var inner = ForwardIn(t).Where(p => !p.Spec.From.Equals(d) && p.DecisionBranch && Reaches(o2, p.Spec.From)).ToList();
                    if (inner.Count == 0) continue;
                    var ladder = new Ladder(d, entry.Spec.Id, o.Spec.Id, t, AcrossSide(d, o), inner);
                    _ladders[d] = ladder;
                    _longFlow.Add(entry.Spec.Id);
                }
            }

            // A view names the band's pendant entries; without one, the prepass decomposition's pendant attachments do.
            if (View is { } view)
            {
                foreach (var id in view.PendantEntries)
                    if (_e.ContainsKey(id)) _pendants.Entries.Add(id);
            }
            else
            {
                // With no view, each pendant attachment of the first decomposition adds its first
                // boundary edge, but only if the prepass decomposed the request.
                var pre = Prepass.ExtractOf(_req, _b);
                if (pre.Decomposed)
                    foreach (var a in pre.Decompositions[0].Attachments.Where(a => a.Kind == "pendant"))
                        _pendants.Entries.Add(a.Boundary[0]);
            }

            if (!_laned)
                foreach (var id in LinkCandidates())
                    _columnLinks.Add(id);
            if (_ladders.Count > 0) Note("SE-R1", string.Join("; ", _ladders.Values.Select(l => $"decision {l.Decision.Value}: {l.Outer.Value} down to {l.Terminal.Value}, region by {l.Region.Value} on the {l.RegionSide}, inner {string.Join(",", l.Inner.Select(p => p.Spec.Id.Value))}")));
        }

        private Ladder? InnerOf(EdgePlan p) => _ladders.Count == 0 ? null : _ladders.Values.FirstOrDefault(l => l.Inner.Contains(p));

        private Side? LadderSide(NodeId u, EdgePlan p)
        {
            if (_ladders.Count == 0) return null;
            // An inner edge of a ladder leaves opposite that ladder's region side.
            if (InnerOf(p) is { } own)
                return Opposite(own.RegionSide);
            // Otherwise the first other ladder whose inner edges start somewhere reachable from
            // p's target, and not at u, decides the side.
            foreach (var l in _ladders.Values.Where(l => !l.Decision.Equals(u)))
                if (l.Inner.Any(i => !i.Spec.From.Equals(u) && Reaches(p.Spec.To, i.Spec.From)))
                    return Opposite(l.RegionSide);

            return null;
        }

        private void ThreeWay(NodeId d, List<EdgePlan> inLane)
        {
            if (inLane.Count > 3)
                throw new Failure("ThreeWayPlacesOutsideFamily", $"decision {d.Value} has {Inv.S(inLane.Count)} forward branches in its own lane; r1c/1 places three (Bottom, plan Left, plan Right), a limit of this family, not a claim that the request is infeasible");
            // SE-C1 editorial rule 3c: the roles of the three branches; v4 reads the merge map off the structural view.
            var roles = ThreeWayRoles(_req, _returns, d, () => _b.Step(), View);
            if (roles.Count == 0)
                throw new Failure("ThreeWayPlacesOutsideFamily", $"decision {d.Value}: R1s would send two of its three branches to the flow place; a limit of r1c/1, not a claim that the request is infeasible");
            // The role index is zero unless _rolePick names this decision.
            var role = _rolePick is { } p && p.node.Equals(d) ? p.z : 0;
            var (flow, left, right) = roles[role];
            var byId = inLane.ToDictionary(q => q.Spec.Id);
            Attempt(byId[flow], () => Set(byId[flow], Shape.Down, Side.Bottom, Side.Top, +1));
            // SE-C1: a space decision bends the branch on its own side
            if (SpaceSide(d) is { } ss && ss == Side.Left)
                Attempt(byId[left], () => SpaceBend(byId[left], Side.Left));
            else
                Attempt(byId[left], () => Set(byId[left], Shape.Across, Side.Left, Side.Right, -1));

            if (SpaceSide(d) is { } sr && sr == Side.Right)
                Attempt(byId[right], () => SpaceBend(byId[right], Side.Right));
            else
                Attempt(byId[right], () => Set(byId[right], Shape.Across, Side.Right, Side.Left, +1));

            Note($"r1c {d.Value}", $"role {Inv.S(role)} of {Inv.S(roles.Count)}: flow {flow.Value}, Left {left.Value}, Right {right.Value}");
        }

        private void EntryPreference(NodeId u, List<EdgePlan> inLane, bool r1s)
        {
            // Only in-lane branches that enter three-way decisions matter. At most one may,
            // because only one can take the flow place.
            var inner = inLane.Where(q => _threeWay.Contains(q.Spec.To)).ToList();
            if (inner.Count == 0) return;
            if (inner.Count == 2) throw new Failure("ThreeWayEntryOnSide", $"decision {u.Value} leads into three-way decisions {inner[0].Spec.To.Value} and {inner[1].Spec.To.Value}; only one entry can land on a Top through the flow place");
            // Nothing changes if that branch already holds the flow place at index 0.
            if (ReferenceEquals(inLane[0], inner[0])) return;
            // Under R1s the branch order is fixed, so the three-way entry cannot be moved to the
            // flow place.
            if (r1s)
                throw new Failure("ThreeWayEntryOnSide", $"at decision {u.Value}, R1s sends branch {inLane[0].Spec.Id.Value} to the flow place (its target is reached from {inLane[1].Spec.To.Value}), so branch {inner[0].Spec.Id.Value} would enter three-way decision {inner[0].Spec.To.Value} on its side");
            // Reversing in place changes the caller's list. For a two-branch list it moves the
            // three-way entry to index 0.
            inLane.Reverse();
            Note($"R1c-entry {u.Value}", $"branch {inLane[0].Spec.Id.Value} takes the flow place: it leads into three-way decision {inLane[0].Spec.To.Value}");
        }

        private Failure EntryOnSide(EdgePlan entry, Side place)
        {
            var d = entry.Spec.To;
            // The Failure is only built and returned here. The caller decides whether to throw it.
            return new Failure("ThreeWayEntryOnSideOutOfScope", $"EntryHoldsSide: three-way decision {d.Value} in lane {Inv.S(LaneOf(d))} with branches {string.Join(", ", ForwardOut(d).Where(q => LaneOf(q.Spec.To) == LaneOf(d)).Select(q => $"{q.Spec.Id.Value}>{q.Spec.To.Value}"))}; entry {entry.Spec.Id.Value} from decision {entry.Spec.From.Value} in lane {Inv.S(LaneOf(entry.Spec.From))}, straight, into {place}; premises: side-midpoint places, one end per place but join members, straight forward decision branches never fork members, returns never members, nothing against the flow; so at least one of its branches cannot be straight in this family");
        }

        private List<(NodeId Tee, NodeId With)> Tees()
        {
            var tees = new List<(NodeId Tee, NodeId With)>();
            foreach (var n in _req.Nodes.Where(n => n.Kind == ShapeKind.Decision))
            {
                _b.Step();
                // A view's tee rule is used when a view exists, and TeeMerge otherwise. Decisions
                // with no partner are left out, and the rest keep the request's node order.
                var with = View is { } view ? view.Tee(_req, _returns, n.Id) : TeeMerge(_req, _returns, n.Id);
                if (with is not null)
                    tees.Add((n.Id, with));
            }

            return tees;
        }
    }
}
