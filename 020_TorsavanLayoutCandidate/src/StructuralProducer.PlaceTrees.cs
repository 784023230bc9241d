/*
 * Places the shared edge trees (buses, decision splits and fan-ins) and the side roles of decision
 * branches, writing each placement into the run's shared tables. A tree claims one side of its
 * node, is entered in _trees and _treeAt, and then each member edge gets its shape through Attempt
 * and SetShared. Splits and fan-ins also add row-order pairs between the nodes their arms reach.
 * Role sides come either from one decision-roles offer or, when Placing, from laned role families
 * picked by a role vector. RoleSidesDrawn later checks that each placed branch leaves the side its
 * role chose.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

public static partial class StructuralProducer
{
    private sealed partial class Run
    {
        /// <summary>
        /// Gives the route as axis steps, with the sign choosing mirror images; for example
        /// ForwardU with Sign &gt; 0 gives "+X +Y -X" and with Sign ≤ 0 gives "-X +Y +X". Any shape
        /// not listed falls to "-Y" plus the X step set by the entry side.
        /// </summary>
        private static string Word(EdgePlan p) => p.Shape switch { Shape.Down => "+Y", Shape.Across => p.Sign > 0 ? "+X" : "-X", Shape.SideDown => (p.Sign > 0 ? "+X" : "-X") + " +Y", Shape.DownSide => "+Y " + (p.To == Side.Left ? "+X" : "-X"), Shape.AroundSide => p.Sign > 0 ? "+X -Y -X" : "-X -Y +X", Shape.ForwardU => p.Sign > 0 ? "+X +Y -X" : "-X +Y +X", Shape.OuterCorridor => p.Sign > 0 ? "+X -Y -X" : "-X -Y +X", Shape.OuterCorridorTop => p.Sign > 0 ? "+X -Y -X +Y" : "-X -Y +X +Y", Shape.SideBack => p.Sign > 0 ? "+X -Y +X" : "-X -Y -X", Shape.UnderBack => p.Sign > 0 ? "+Y +X -Y -X" : "+Y -X -Y +X", Shape.AroundBack => p.Sign > 0 ? "-X +Y +X -Y -X" : "+X +Y -X -Y +X", Shape.JoinCorridor => p.Sign > 0 ? "+X +Y -X +Y" : "-X +Y +X +Y", Shape.ForkCorridor => p.Sign > 0 ? "+Y +X +Y -X" : "+Y -X +Y +X", Shape.LoopCorridor => p.Sign > 0 ? "+Y +X +Y -X +Y" : "+Y -X +Y +X +Y", Shape.CombDrop => p.Sign > 0 ? "+Y +X +Y" : "+Y -X +Y", Shape.LicensedNearSide => p.Sign > 0 ? "+X +Y +X" : "-X +Y -X", Shape.LicensedFarSide => p.Sign > 0 ? "+X +Y -X" : "-X +Y +X", Shape.ForwardJog or Shape.BusDrop or Shape.ForkDrop => p.Sign > 0 ? "+Y +X +Y" : "+Y -X +Y", Shape.SameRowReturn => p.Sign > 0 ? "+Y +X -Y" : "+Y -X -Y", Shape.SinkUp => "-Y", Shape.SinkSideUp => p.Sign > 0 ? "+X -Y" : "-X -Y", Shape.MultiwayThrough or Shape.MultiwayArm or Shape.MultiwayArmEnd => MultiwayWord(p), _ => "-Y " + (p.To == Side.Left ? "+X" : "-X"), };

        // ── the bus, whose joining and leaving are ONE junction ──────────────
        private bool PlaceBus(NodeId v, List<EdgePlan> all, EdgePlan? decision)
        {
            // Sorting by edge id makes the split into left, centre and right the same whatever
            // order the plans arrive in.
            var ordered = all.OrderBy(p => p.Spec.Id, EdgeId.Ordinal).ToList();
            var n = ordered.Count;
            // The centre is the decision branch if there is one, else the middle plan of an odd
            // count, else none. With four plans and no decision, decisionIndex is 2, left holds
            // ordered[0..1] and right holds ordered[2..3].
            var centre = decision ?? (n % 2 == 1 ? ordered[n / 2] : null);
            var decisionIndex = centre == null ? n / 2 : ordered.IndexOf(centre);
            var left = ordered.Take(decisionIndex).ToList();
            var right = ordered.Skip(centre == null ? decisionIndex : decisionIndex + 1).ToList();
            // Needs at least one plan, since members[0] is read below.
            var members = new List<EdgePlan> { };
            if (centre != null) members.Add(centre);
            // Left is reversed so the plans nearest the centre come first; with no centre and a
            // non-empty left, the stem is the last left plan.
            members.AddRange(left.AsEnumerable().Reverse());
            members.AddRange(right);
            var stem = members[0];
            if (centre != null)
            {
                // A centred stem drops straight from the source's bottom to the target's top.
                Set(stem, Shape.Down, Side.Bottom, Side.Top, 1);
            }
            else
            {
                // With no centre the stem sits between the sources, offset by LT, and drops toward
                // the left (+1) or the right (-1).
                stem.CorridorOffset = LT;
                Set(stem, Shape.BusDrop, Side.Bottom, Side.Top, left.Contains(stem) ? 1 : -1);
            }
            // The bus is keyed by the shared node's Top side, so the lookup at _treeAt[(v, Top)]
            // finds this tree.
            var bus = new TreePlan
            {
                Join = true,
                Node = v,
                Place = Side.Top,
                Bus = true,
            };
            bus.Members.Add(stem);
            stem.Tree = bus;
            this._trees.Add(bus);
            _treeAt[(v, Side.Top)] = bus;
            foreach (var extra in members.Skip(1))
            {
                extra.CorridorOffset = LT; // the common stem: clear of the stem's own outcome
                // Each other member drops along the same corridor offset and joins the stem as a
                // shared segment.
                SetShared(extra, Shape.BusDrop, Side.Bottom, Side.Top, left.Contains(extra) ? 1 : -1, join: true);
            }
            // Left and right both non-empty around a centre makes a four-arm junction; one empty
            // side makes a three-arm one.
            Note("bus-join/1 " + v.Value + " Top", "members " + string.Join(",", members.Select(p => p.Spec.Id.Value)) + "; " + (centre == null ? "stem between the sources" : "stem under " + centre.Spec.From.Value + (decision == null ? "" : ", its decision branch") + (left.Count > 0 && right.Count > 0 ? ", a four-arm junction" : ", a three-arm junction")) + "; left " + string.Join(",", left.Select(p => p.Spec.Id.Value)) + ", right " + string.Join(",", right.Select(p => p.Spec.Id.Value)) + "; stem " + LT.ToFractionString());
            return true;
        }

        private void TakeRoleVector(RoleDomain domain, OrdinalVector vector)
        {
            var family = domain.Family;
            var pick = family.Pick(vector);
            // A vector that the family cannot pick fails with ArrangementOutOfRange, reporting the
            // domain's per-position counts.
            if (pick is not { } values) throw new Failure("ArrangementOutOfRange", "role vector " + vector + " is outside laned-roles/2's options (" + string.Join(",", domain.Counts.Select(c => Inv.S(c))) + ")");
            this._placementFamily = family;
            this._rolesTwo = true;
            this._lanedRoles = values;
            var pending = new HashSet<EdgeId>();
            foreach (var id in family.Pending) pending.Add(id);
            this._pending = pending;
            // A pending edge whose source is not one of the family's decisions becomes Pending and
            // is marked assigned, so later passes that skip assigned plans leave it alone.
            foreach (var id in this._pending) { var p = this._e[id]; if (!family.Decisions.Contains(p.Spec.From)) { p.Shape = Shape.Pending; p.Assigned = true; } }
            Note("laned-roles/2", family.NameOf(vector) + (this._slot.Rows.IsEmpty ? "" : "; sink-row vector " + this._slot.Rows) + "; arrangement-order/5 wave 11 role vector " + vector + "; " + string.Join("; ", domain.Reports));
            // SubColumns runs only after the role values and the pending set are stored.
            SubColumns();
        }

        private void RoleSidesDrawn()
        {
            foreach (var family in this._lanedRoles)
            {
                foreach (var (b, side) in family.Roles)
                {
                    // Steps _b once for each role it checks.
                    _b.Step();
                    var p = this._e[b];
                    // Unassigned and deferred branches are not checked; any other branch whose
                    // exit side differs from its role's side is refused.
                    if (p.Assigned && !this._deferred.Contains(b) && p.From != side) throw PlacementRefused("RoleSideNotDrawn", "branch " + b.Value + " of " + family.Decision.Value + " was chosen to leave its " + side + ", and its construction leaves its " + p.From);
                }
            }
        }

        /// <summary>
        /// With no sideways set yet, every plan counts as not sideways.
        /// </summary>
        private bool Sideways(EdgePlan p) => this._sideways?.Contains(p.Spec.Id) ?? false;

        private void PlaceRoles(RoleOffer o)
        {
            At("decision-roles/1", o.Decision);
            foreach (var (id, side) in o.Roles)
            {
                var p = this._e[id];
                if (side == Side.Bottom)
                {
                    // A bottom role goes straight down; other roles are recorded as sideways and
                    // run across, leaving the chosen side and entering the opposite one.
                    Attempt(p, () => Set(p, Shape.Down, Side.Bottom, Side.Top, 1));
                }
                else
                {
                    (this._sideways ??= []).Add(id);
                    Attempt(p, () => Set(p, Shape.Across, side, Opposite(side), side == Side.Right ? 1 : -1));
                }
            }
        }

        private Dyadic SidewaysGap(EdgePlan p)
        {
            // A labelled edge needs room for _d plus the label width plus ProtectedArrival, and
            // never less than the unlabelled gap.
            if (!p.Spec.HasLabel) return Unlabelled;
            var (w, h) = _label[p.Spec.Id];
            return Max(Unlabelled, Add(Add(_d, w), ProtectedArrival));
        }

        // ── the remaining arrangement ────────────────────────────────────────
        private IEnumerable<RoleChoice>? RoleChoices()
        {
            // When not Placing, the only choice is the single role offer, listing its non-bottom
            // branches; without an offer there are no choices.
            if (!Placing)
            {
                if (_roleOffer is not { } roleOffer) return null;
                return
                new[] { new RoleChoice(roleOffer.Decision, ImmutableCollectionsMarshal.AsImmutableArray([.. roleOffer.Roles.Where(r => r.Role != Side.Bottom).Select(r => r.Edge)]))};
            }
            return LanedRoleChoices();
        }

        /// <summary>
        /// Null when no role table exists yet or the edge is not a tree member.
        /// </summary>
        private TreeRole? RoleOf(EdgePlan p) => _treeRole != null && _treeRole.TryGetValue(p.Spec.Id, out var role) ? role : null;

        private static bool SplitMember(EdgePlan p) => p.Tree?.Family == "decision-split/1";

        private static bool FanInMember(EdgePlan p) => p.Tree?.Family == "laned-fan-in/1";

        private void TakeTreeOffer(ArrangementEntry entry)
        {
            if (entry.Kind == ArrangementKind.Split)
            {
                // entry.Choice indexes the offer list rebuilt from the same request, returns and
                // licences, so the index has to be read against that same list.
                _splitOffer = SplitOffers(_req, _returns, () => _b.Step(), _ctx, _licences)[entry.Choice];
                Note("decision-split/1", _splitOffer.Name);
                return;
            }
            if (entry.Kind == ArrangementKind.FanIn)
            {
                _fanInOffer = FanInOffers(_req, _returns, () => _b.Step(), _licences, null)[entry.Choice];
                Note("laned-fan-in/1", _fanInOffer.Name);
                return;
            }
            _roleOffer = RoleOffers(_req, _returns, () => _b.Step(), _licences)[entry.Choice];
            Note("decision-roles/1", _roleOffer.Name);
        }

        private void PlaceTree(TreePlan tree, ImmutableArray<TreeMember> members, string occupied)
        {
            var node = tree.Node;
            var side = tree.Place;
            // An occupied side fails with the caller's code, naming the edge that holds it or, if
            // none holds it, a fold turn.
            if (!Free(node, side)) throw new Failure(occupied, tree.Family + " needs " + side + " of " + node.Value + ", which " + (_ends.TryGetValue((node, side), out var holder) ? holder.Value + " holds" : "a fold turn reserves"));
            _trees.Add(tree);
            _treeAt[(node, side)] = tree;
            // The first member's edge is recorded as claiming the node side for the whole tree.
            Claim(node, side, members[0].Edge);
            foreach (var m in members)
            {
                var p = _e[m.Edge];
                (_treeRole ??= [])[m.Edge] = m.Role;
                Attempt(p, () => SetShared(p, m.Shape, m.From, m.To, m.Sign, tree.Join));
            }
        }

        /// <summary>decision-split/1's offer landed: the tree, then the decision's other branches</summary>
        private void PlaceSplit(SplitOffer o)
        {
            At("decision-split/1", o.Decision);
            // A refusal id from the offer fails the split before anything is placed.
            if (o.Refusal is { } refusedId) throw new Failure(refusedId, "decision " + o.Decision.Value + " has " + Inv.S(o.Members.Length) + " branches with one label, " + string.Join(", ", o.Members.Select(m => m.Edge.Value)) + "; decision-split/1 takes at most " + Inv.S(3L));
            var tree = new TreePlan { Join = false, Node = o.Decision, Place = o.Trunk, Family = "decision-split/1" };
            PlaceTree(tree, o.Members, "DecisionSplitSourceSideOccupied");
            foreach (var m in o.Others)
            {
                var p = this._e[m.Edge];
                // Branches that are already placed keep their shape.
                if (p.Assigned) continue;
                // Under _v4, a licensed sink-up branch bends toward its target's lane: Right if
                // the target's lane is greater than the decision's.
                if (_v4 && m.Shape is Shape.SinkUp or Shape.SinkSideUp && _structuralBends.TryGetValue(m.Edge, out var licence)) Attempt(p, () => StructuralBend(p, LaneOf(p.Spec.To) > LaneOf(o.Decision) ? Side.Right : Side.Left, licence));
                else Attempt(p, () => Set(p, m.Shape, m.From, m.To, m.Sign));
            }
            var turns = o.Members.Where(m => m.Role == TreeRole.Turn).ToList();
            // Each turning arm's target must share a row with the first turn's target; turns t0,
            // t1, t2 give (t0, t1) and (t0, t2).
            for (var i = 1; i < turns.Count; i++) (this._sameRow ??= []).Add((_e[turns[0].Edge].Spec.To, _e[turns[i].Edge].Spec.To));
            if (o.Trunk == Side.Bottom)
            {
                var straight = o.Members.FirstOrDefault(m => m.Role == TreeRole.Straight);
                // With a bottom trunk, the first turn's target is paired with the straight arm's
                // target in _laterRow.
                if (straight != null) (this._laterRow ??= []).Add((_e[turns[0].Edge].Spec.To, _e[straight.Edge].Spec.To));
            }
        }

        private void PlaceFanIn(FanInOffer o)
        {
            At("laned-fan-in/1", o.Target);
            if (o.Refusal is { } id) throw new Failure(id, "node " + o.Target.Value + " has " + Inv.S(o.Members.Length) + " forward entries, " + string.Join(", ", o.Members.Select(m => m.Edge.Value)) + "; laned-fan-in/1 takes at most " + Inv.S(3L) + " in one grouping");
            var tree = new TreePlan { Join = true, Node = o.Target, Place = o.Tail, Family = "laned-fan-in/1" };
            PlaceTree(tree, o.Members, "LanedFanInTargetSideOccupied");
            // A decision branch entering through a sink-up shape uses its structural-bend licence,
            // which is recorded in _used.
            foreach (var member in o.Members) if (_e[member.Edge].DecisionBranch && member.Shape is Shape.SinkUp or Shape.SinkSideUp) _used.Add(new(_structuralBends[member.Edge], member.Edge));
            var arms = o.Members.Where(m => m.Role == TreeRole.Turn).ToList();
            if (o.Tail == Side.Top)
            {
                // the stem turns together, the straight arm turns after the stem
                for (var i = 1; i < arms.Count; i++) (this._sameRow ??= []).Add((_e[arms[0].Edge].Spec.From, _e[arms[i].Edge].Spec.From));
                var straight = o.Members.FirstOrDefault(m => m.Role == TreeRole.Straight);
                // Here the pairs are built from the arms' sources, not their targets.
                if (straight != null) (this._laterRow ??= []).Add((_e[straight.Edge].Spec.From, _e[arms[0].Edge].Spec.From));
            }
        }

        private Dyadic TrunkRoom(TreePlan tree)
        {
            var stem = tree.Members[0];
            // An unlabelled stem needs only LT.
            if (!stem.Spec.HasLabel) return LT;
            var (wSrc, hL) = _label[stem.Spec.Id];
            // A bottom trunk measures the stem label's height and any other place measures its
            // width; the room is _d plus that plus LabelToJunction, at least LT.
            var w = tree.Place == Side.Bottom ? hL : wSrc;
            return Max(LT, Add(Add(_d, w), LabelToJunction));
        }

        private IEnumerable<(TreePlan Tree, List<EdgePlan> Arms, EdgePlan Stem)> FamilyTrees()
        {
            foreach (var t in _trees)
            {
                // Trees without a family, such as the bus built above, are skipped.
                if (t.Family == null) continue;
                // Arms are the members with a Turn role; the stem is the first Straight member, or
                // null if there is none.
                yield return (t, [.. t.Members.Where(m => RoleOf(m) == TreeRole.Turn)],
                    t.Members.FirstOrDefault(m => RoleOf(m).GetValueOrDefault() == TreeRole.Straight)!);
            }
        }
    }
}
