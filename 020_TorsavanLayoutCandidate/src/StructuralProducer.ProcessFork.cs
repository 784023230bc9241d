using System.Collections.Immutable;

namespace Torsavan.Layout.Candidate;

using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Solver;

public static partial class StructuralProducer {
    private sealed partial class Run {
        // ===== the mechanism (process-bus-fork/1) ===================================================

        // PlaceProcessFork: the tree leaves the root's Bottom and enters each member's Top.
        // The home lane's members split round the middle one, which takes the stem; the
        // lower lanes join the left arm, the upper lanes the right.
        private void PlaceProcessFork(NodeId root, ImmutableArray<EdgeId> ids) {
            At("process-bus-fork/1", root);
            var m = ids.Select(id => _e[id]).ToList();
            bool stem = Free(root, Side.Bottom);
            // A missing end holder means the site is free of links but reserved by a fold turn,
            // hence the two wordings.
            if (!stem) throw new Failure("ProcessForkSiteOccupied", "process-bus-fork/1 needs Bottom of " + root.Value + ", which " + (_ends.TryGetValue((root, Side.Bottom), out var o) ? o.Value + " holds" : "a fold turn reserves"));
            // Every member is checked before any is placed, so a failure leaves no member half
            // assigned.
            foreach (var q in m) if (q.Assigned || !Free(q.Spec.To, Side.Top)) throw new Failure("ProcessForkSiteOccupied", "process-bus-fork/1 at " + root.Value + ": member " + q.Spec.Id.Value + (q.Assigned ? " is placed already" : " needs Top of " + q.Spec.To.Value + ", which " + (_ends.TryGetValue((q.Spec.To, Side.Top), out var holder) ? holder.Value + " holds" : "a fold turn reserves")));
            // one cross-section: the home lane's members first, then the lower lanes'
            // (below the node), then the upper lanes' (above it).
            var home = LaneOf(root);
            var sameTrack = m.Where(p => LaneOf(p.Spec.To) == home).ToList();
            // (ForkOrderFact) the measured order sorts the home lane's members.
            if (_forkOrderKey is { } asked) {
                SortCharge(() => _b.Step(), sameTrack.Count);
                // Members missing from the measured order sort as key 0, and the secondary key
                // breaks ties on the first.
                sameTrack = [.. sameTrack.OrderBy(p => asked.TryGetValue(p.Spec.To, out var k) ? k.Item1 : 0, IntOrder).ThenBy(p => asked.TryGetValue(p.Spec.To, out var k) ? k.Item2 : 0, IntOrder)];
            }
            // Lower lanes are ordered nearest-first, so the closest lane sits next to the home
            // lane's left members.
            var below = m.Where(p => LaneOf(p.Spec.To) < home).OrderByDescending(p => LaneOf(p.Spec.To), IntOrder).ToList();
            var above = m.Where(p => LaneOf(p.Spec.To) > home).OrderBy(p => LaneOf(p.Spec.To), IntOrder).ToList();
            int n = sameTrack.Count;
            // With an odd count the middle member takes the stem; with an even count there is none
            // and the home lane splits evenly, e.g. 4 members give two per arm.
            var stemDrop = n % 2 == 1 ? sameTrack[n / 2] : null;
            // The first half is reversed so the member nearest the middle gets rank -1 and ranks
            // grow outward.
            var forward = sameTrack.Take(n / 2).Reverse().ToList();
            var backward = sameTrack.Skip(n / 2 + (stemDrop is not null ? 1 : 0)).ToList();
            var left = forward.Concat(below).ToList();
            var right = backward.Concat(above).ToList();
            // (M_forkCrossOrder): a member's cross position is one integer rank — the stem 0,
            // the left arm -1, -2, …, the right arm 1, 2, ….
            _forkRank ??= [];
            // The rank map is shared across forks and keyed by edge, so a later fork only
            // overwrites its own members.
            var crossKey = _forkRank;
            _forkTargets ??= [];
            if (stemDrop is not null) crossKey[stemDrop.Spec.Id] = 0;
            for (int k = 0; k < left.Count; k++) crossKey[left[k].Spec.Id] = -(k + 1);
            for (int k = 0; k < right.Count; k++) crossKey[right[k].Spec.Id] = k + 1;
            _crossKey ??= [];
            foreach (var p in m) _crossKey[p.Spec.To] = Dyadic.FromInteger(crossKey[p.Spec.Id]);
            TreePlan? tree = null;
            foreach (var p in m) {
                int k = crossKey[p.Spec.Id];
                var shape = ReferenceEquals(p, stemDrop) ? Shape.Join : Shape.ForkDrop;
                if (shape == Shape.ForkDrop) { p.CorridorOffset = LT; if (LaneOf(p.Spec.To) == home) _forkTargets.Add(p.Spec.To); }
                int side = k >= 0 ? 1 : -1;
                if (tree is null) {
                    // The first member creates the tree and registers it at the root's Bottom;
                    // every later member joins it as shared.
                    Set(p, shape, Side.Bottom, Side.Top, side); tree = new TreePlan { Join = false, Node = root, Place = Side.Bottom, ProcessFork = true }; p.Tree = tree; _trees.Add(tree); _treeAt[(root, Side.Bottom)] = tree;
                } else SetShared(p, shape, Side.Bottom, Side.Top, side, false);
            }
            // Members are rebuilt in cross order: stem, then left arm outward, then right arm
            // outward, whatever order the loop met them.
            tree!.Members.Clear(); if (stemDrop is not null) tree.Members.Add(stemDrop); tree.Members.AddRange(left); tree.Members.AddRange(right);
            Note("process-bus-fork/1 " + root.Value + " Bottom", "members " + string.Join(",", tree.Members.Select(p => p.Spec.Id.Value)) + "; " + (stemDrop is not null ? "stem over " + stemDrop.Spec.To.Value + ", a four-arm corner" : (left.Count > 0 && right.Count > 0 ? "stem between " + left[0].Spec.To.Value + " and " + right[0].Spec.To.Value : "stem at the bus end")) + "; left " + string.Join(",", left.Select(p => p.Spec.Id.Value)) + ", right " + string.Join(",", right.Select(p => p.Spec.Id.Value)) + "; stem " + LT.ToFractionString() + (_laned ? "; lanes: root " + Inv.S(home) + ", " + string.Join(", ", m.Select(p => p.Spec.Id.Value + " into " + Inv.S(LaneOf(p.Spec.To)))) : ""));
        }

        // ForkOffsets: the home lane's tracks, walked outward from the stem on each side.
        // The stem's track sits at zero; each further track steps one unlabelled pitch and
        // both half widths past the one before it, and never less than its incoming reach.

        private Dictionary<EdgeId, Dyadic> ForkOffsets(TreePlan tree) {
            var unit = Unlabelled;                     // the unlabelled track
            // Only home-lane members get offsets here; arm members in other lanes keep no track
            // offset.
            var members = tree.Members.Where(p => LaneOf(p.Spec.To) == LaneOf(tree.Node)).OrderBy(p => _forkRank![p.Spec.Id], IntOrder).ToList();
            var r = new Dictionary<EdgeId, Dyadic>();
            foreach (int side in new[] { -1, 1 }) {
                EdgePlan? prev = null; var prevReach = Zero;
                // The left side walks ranks in descending order so it meets the stem first and
                // then -1, -2 outward.
                foreach (var p in (side <= 0 ? members.AsEnumerable().Reverse() : members)) {
                    int k = _forkRank![p.Spec.Id];
                    // The stem becomes the previous track for both sides, so the nearest arm track
                    // then steps from it with zero reach.
                    if (k == 0) { r[p.Spec.Id] = Zero; prev = p; continue; }        // the etch track rides it seamlessly
                    if (Math.Sign(k) != side) continue;                             // the other root-lane side
                    var reach = prev is null
                        ? Max(Add(Half(unit), HW(p.Spec.To)), LT)                    // the nearest track
                        : Add(Add(Add(prevReach, HW(prev.Spec.To)), unit), HW(p.Spec.To));
                    reach = Max(reach, IncomingReach(prev?.Spec.To, prevReach, p.Spec.To)); // the incoming reach
                    prevReach = reach; r[p.Spec.Id] = side > 0 ? reach : -reach; prev = p;
                }
            }
            return r;
        }

        /// <summary>
        /// The clearance a label keeps from the track beside it: the label ink.
        /// </summary>
        private static Dyadic LabelClearance => LabelInk;

        private Dyadic IncomingReach(NodeId? inner, Dyadic at, NodeId target) {
            var needed = Zero;
            if (inner is not null && _forkFloor is { } up && up.TryGetValue(target, out var reach))
                needed = Max(needed, Add(at, reach));
            if (_forkLabelHalf is not { } sides) return needed;
            bool lane = sides.TryGetValue(target, out var tHalf);
            // With no inner track only the target's label half and half the clearance count.
            if (inner is null) return lane ? Max(needed, Add(tHalf!, Half(LabelClearance))) : needed;
            bool here = sides.TryGetValue(inner, out var iHalf);
            // A side without a label contributes only half the stroke, so the gap is the clearance
            // plus both label or stroke halves.
            return lane || here ? Max(needed, Add(Add(Add(at, lane ? tHalf! : HalfStroke), LabelClearance), here ? iHalf! : HalfStroke)) : needed;
        }

        /// <summary>
        /// (GeometryPlanningFact, process-bus-fork/1): each fork drop's target takes its
        /// root's offset plus the drop's track offset, unless it has one already.
        /// </summary>
        private bool ForkTrackOffsets(Dictionary<NodeId, Dyadic> off) {
            bool any = false;
            foreach (var tree in _trees) {
                // Trees whose root has no offset yet are skipped; callers can repeat while this
                // returns true.
                if (!tree.ProcessFork || !off.TryGetValue(tree.Node, out var o)) continue;
                // Existing offsets are kept, so a target reached from two forks takes the first
                // one's value.
                foreach (var (id, d) in ForkOffsets(tree)) { var p = _e[id]; if (p.Shape == Shape.ForkDrop && !off.ContainsKey(p.Spec.To)) { off[p.Spec.To] = Add(o, d); any = true; } }
            }
            return any;
        }

        /// <summary>
        /// Keeps each fork stem straight beyond the corner: its ends stand at least both half
        /// heights and twice the link thickness apart.
        /// </summary>
        private void ForkFlow(DifferenceSystem<string, string> sys, Dictionary<NodeId, Variable> v) {
            if (_forkRank is null) return;
            foreach (var tree in _trees) {
                if (!tree.ProcessFork) continue;
                foreach (var p in tree.Members) {
                    if (p.Shape != Shape.Join) continue; // only the stem
                    var from = p.Spec.From;
                    var to = p.Spec.To;
                    // The stem's ends must differ by both half heights plus twice the link
                    // thickness, e.g. 5 + 1 + 1 + 4 = 11.
                    sys.AddConstraint(v[from], v[to], Add(Add(Add(HH(from), LT), LT), HH(to)), Why("ForkStraightBeyondCorner", new string[]{ p.Spec.Id.Value }));
                }
            }
        }

        private TreeChoice ForkChoice(TreePlan tree) {
            PlaceMap.ToPhysical(_map, tree.Place).TryGetValue(out var ep);
            return new TreeChoice(false, tree.Node, ep, [.. tree.Members.Select(m => m.Spec.Id).ToArray()]) {
                ProcessFork = true, };
        }
    }
}
