/*
 * Lays out a multiway split. For a decision node, each of up to three sites gets a structure of
 * members: either a single direct edge, or an optional through edge plus low and high arms. Each
 * member edge is bound to a plan side, an arrival shape and a sign, and on shaped sites it joins a
 * tree shared with the other members. PlaceMultiway stores the decision plan in _multiwayParts and
 * its cross values in _multiwayCross, and MultiwayFlow, MultiwayTrackOffsets and CrossOf read
 * these later. _multiwayRole links each placed edge back to its structure and member, so that
 * MultiwayStep, MultiwayPoints and MultiwayWord can derive a step, route points and a direction
 * word for that edge.
 */
using System.Collections.Generic;
using System.Linq;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

public static partial class StructuralProducer
{
    private sealed partial class Run
    {
        /// <summary>
        /// Site 0 becomes FlowEnd, site 1 becomes Right and site 2 becomes Left. A site with no
        /// branches stays null in structs, and every later loop skips it.
        /// </summary>
        private void PlaceMultiway(NodeId d)
        {
            At("multiway-split/1", d);
            MultiwayDecisionChoice c = null;
            // The loop does not break, so when several choices name d, the last one wins.
            foreach (var x in _multiway.Decisions)
            {
                if (x.Decision.Equals(d))
                {
                    c = x;
                }
            }

            var structs = new MultiwayStructure[3];
            for (int site = 0; site < 3; site++)
            {
                // Each site costs one budget step, even when it turns out to have no branches.
                _b.Step();
                var members = new List<EdgeId>();
                for (int i = 0; i < c.Branches.Length; i++)
                {
                    if (c.Sites[i] == site)
                    {
                        members.Add(c.Branches[i]);
                    }
                }

                if (members.Count == 0)
                {
                    continue;
                }

                // Here too the last matching shape wins. Without a shape, PlaceStructure falls
                // back to a single direct member.
                MultiwayTreeShape shape = null;
                foreach (var sh in c.Trees)
                    if (sh.Site == site)
                        shape = sh;
                structs[site] = PlaceStructure(d, site, members, shape);
            }

            var part = new MultiwayDecisionPlan
            {
                Decision = d,
                HalfW = HW(d),
                HalfH = HH(d),
                FlowEnd = structs[0],
                Right = structs[1],
                Left = structs[2],
            };
            _multiwayParts[d] = part;
            var host = new CrossHost(d);
            // This first emit goes to a CrossHost, which collects cross-axis values relative to d.
            // MultiwayFlow later emits the same plan again into the difference system.
            MultiwayRows.Emit(part, host, _d, LT, Unlabelled, () => _b.Step());
            (_multiwayCross ??= new Dictionary<NodeId, Dictionary<MultiwayVar, Dyadic>>())[d] = host.Values;
            foreach (var s in structs)
            {
                if (s == null)
                {
                    continue;
                }

                // _crossKey maps each member's target to its cross offset from d, read from the
                // values the CrossHost just produced.
                foreach (var m in MembersOf(s))
                {
                    (_crossKey ??= new())[m.Target] = host.Values[MultiwayVar.Cross(m.Target)];
                }
            }

            // The note lists each structure by name with its members as "edge kind", for example
            // "MultiwaySplit:D:Right a Drop,b Corner".
            Note("multiway-split/1 " + d.Value, string.Join("; ", structs.Where(s => s != null)
                .Select(s => s.Name + " " + string.Join(",", MembersOf(s).Select(m => m.Edge.Value + " " + m.Kind)))));
        }

        /// <summary>
        /// The order Direct, Through, Low, High matters. PlaceStructure places members in this
        /// order, so the first member yielded is the one that owns the tree.
        /// </summary>
        private static IEnumerable<MultiwayMember> MembersOf(MultiwayStructure s)
        {
            if (s.Direct != null)
            {
                yield return s.Direct;
            }

            if (s.Through != null)
            {
                yield return s.Through;
            }

            foreach (var m in s.Low)
            {
                yield return m;
            }

            foreach (var m in s.High)
            {
                yield return m;
            }
        }

        private MultiwayStructure PlaceStructure(NodeId d, int site,
            List<EdgeId> members, MultiwayTreeShape shape)
        {
            var side = MultiwayDomain.SideOf(site);
            // phys only feeds the structure name. When the map gives no physical side, the default
            // value is used.
            var phys = PlaceMap.ToPhysical(_map, side).TryGetValue(out var ph) ? ph : default;
            // The decision's own plan side must be free. The error names the edge that _ends
            // records there, or otherwise blames a fold-turn reservation.
            if (!Free(d, side))
            {
                _ends.TryGetValue((d, side), out var x);
                throw new Failure("MultiwaySiteOccupied", "multiway-split/1 needs plan " + side + " of " + d.Value +
                    ", which " + (x != null ? x.Value + " holds" : "a fold turn reserves"));
            }

            // Site 1 gives +1 and site 2 gives -1. Site 0 gives 0, so bus members get their sign
            // elsewhere.
            int outSign = site == 2 ? -1
                        : site == 1 ? 1 : 0;
            // Without a shape, only members[0] is placed, as a Direct member with no tree, and the
            // structure takes that edge's own value as its name.
            if (shape == null)
            {
                var m = NewMember(members[0], MultiwayKind.Direct, outSign, 0);
                var p = new MultiwayStructure { Decision = d, Site = site, Name = members[0].Value, Direct = m };
                PlaceMember(p, m, null);
                return p;
            }

            var nm = "MultiwaySplit:" + d.Value + ":" + phys;
            var s = new MultiwayStructure { Decision = d, Site = site, Name = nm };
            s.Through = shape.Through != null ? NewMember(shape.Through, MultiwayKind.Through, 0, 0) : null;
            // Site 0 is laid out as a bus; sites 1 and 2 are laid out as a spine.
            bool bus = site == 0;
            for (int i = 0; i < shape.Low.Length; i++)
            {
                bool last = i == shape.Low.Length - 1;
                // Only the last Low arm ends as Continue or Corner; the earlier ones are Drop. For
                // example, Low [a,b,c] with LowContinues false gives a Drop at index 0, b Drop at
                // 1 and c Corner at 2. Low arms take sign -1 on a bus and outSign on a spine.
                s.Low.Add(NewMember(shape.Low[i],
                    last ? (shape.LowContinues ? MultiwayKind.Continue : MultiwayKind.Corner) : MultiwayKind.Drop,
                    bus ? -1 : outSign, i));
            }

            for (int i = 0; i < shape.High.Length; i++)
            {
                bool last = i == shape.High.Length - 1;
                // High arms always take sign +1, whatever the site.
                s.High.Add(NewMember(shape.High[i],
                    last ? (shape.HighContinues ? MultiwayKind.Continue : MultiwayKind.Corner) : MultiwayKind.Drop,
                    1, i));
            }

            // The tree is registered before its members are placed, so PlaceMember can see whether
            // it already has an owner.
            var t = new TreePlan { Join = false, Node = d, Place = side, Multiway = true, Topology = bus ? "bus" : "spine" };
            _trees.Add(t);
            _treeAt[(d, side)] = t;
            var ms = MembersOf(s).ToList();
            foreach (var m in ms)
            {
                PlaceMember(s, m, t);
            }

            // After placing, the member list is rebuilt, so the tree holds every member edge
            // exactly once, in MembersOf order.
            t.Members.Clear();
            foreach (var m in ms)
            {
                t.Members.Add(_e[m.Edge]);
            }

            if (s.Through != null)
            {
                t.Straight = _e[s.Through.Edge];
            }

            // Continuing arms on a bus all share one row, and every non-continuing member of the
            // structure comes in a later row than each of them.
            if (bus)
            {
                // For example, two Continue arms and three other members give one same-row pair
                // and six later-row pairs.
                var cont = ms.Where(m => m.Kind == MultiwayKind.Continue).ToList();
                for (int i = 1; i < cont.Count; i++)
                {
                    (_sameRow ??= new()).Add((cont[0].Target, cont[i].Target));
                }

                foreach (var first in cont)
                {
                    foreach (var o in ms)
                    {
                        if (o.Kind != MultiwayKind.Continue)
                        {
                            _b.Step();
                            (_laterRow ??= new()).Add((first.Target, o.Target));
                        }
                    }
                }
            }
            else
            {
                // On a spine, each Low arm's target sits in a later row than the previous Low
                // arm's target. High arms get no row order here.
                for (int i = 1; i < s.Low.Count; i++)
                {
                    _b.Step();
                    (_laterRow ??= new()).Add((s.Low[i - 1].Target, s.Low[i].Target));
                }
            }

            return s;
        }

        private void PlaceMember(MultiwayStructure s, MultiwayMember m, TreePlan tree)
        {
            // PlaceMember throws when the edge is already assigned, or when the target side it
            // must arrive on is taken.
            var p = _e[m.Edge];
            var arrival = MultiwayArrival(s.Site, m);
            var side = MultiwayDomain.SideOf(s.Site);
            if (p.Assigned || !Free(m.Target, arrival.side))
            {
                throw new Failure("MultiwaySiteOccupied", "multiway-split/1 at " + s.Decision.Value +
                    ": member " + m.Edge.Value + (p.Assigned ? " is placed already"
                    : " needs plan " + arrival.side + " of " + m.Target.Value + ", which " +
                    (_ends.TryGetValue((m.Target, arrival.side), out var x) ? x.Value + " holds" : "a fold turn reserves")));
            }

            // An authored target side must map to the same plan side as the derived arrival. An
            // authored side that has no plan mapping is not checked.
            if (p.Spec.ToSide is { } authored)
            {
                if (PlaceMap.ToPlan(_map, authored).TryGetValue(out var fromAuthored) && fromAuthored != arrival.side)
                {
                    throw new Failure("MultiwayAuthoredSideConflict", "multiway-split/1 at " + s.Decision.Value +
                        ": member " + m.Edge.Value + " arrives at plan " + arrival.side + " of " + m.Target.Value +
                        ", and the request authors " + authored);
                }
            }

            // The sign falls back from the member's sign to the structure's sign, and then to +1.
            var sign = m.Sign != 0 ? m.Sign : (s.Sign != 0 ? s.Sign : 1);
            // The first member of a tree is set as its owner and joins the tree, provided no end
            // is recorded on the decision's side. Every later member, or any member when an end
            // already exists, is laid through SetShared. Members of a tree-less Direct structure
            // always use Set.
            if (tree == null || (tree.Members.Count == 0 && !_ends.ContainsKey((s.Decision, side))))
            {
                Set(p, arrival.shape, side, arrival.side, sign);
                if (tree != null)
                {
                    tree.Members.Add(p);
                    p.Tree = tree;
                }
            }
            else
            {
                SetShared(p, arrival.shape, side, arrival.side, sign, false);
            }

            // These records let MultiwayStep, MultiwayPoints and the cross pass find this edge's
            // role later.
            _multiwayRole[m.Edge] = (s, m);
            _multiwayTargets.Add(m.Target);
        }

        private static (Shape shape, Side side) MultiwayArrival(int site, MultiwayMember m)
        {
            // This is the arrival side at the target: site 0 enters at the top, site 1 at the left
            // and site 2 at the right.
            var side = site == 0 ? Side.Top
                     : site == 1 ? Side.Left : Side.Right;
            switch (m.Kind)
            {
                case MultiwayKind.Direct:
                case MultiwayKind.Through:
                    return (Shape.MultiwayThrough, side);
                // A Continue arm on a bus enters the target's Right side when its sign is
                // negative, and its Left side otherwise. On a spine it enters at the Top.
                case MultiwayKind.Continue:
                    return (Shape.MultiwayArmEnd, site == 0
                        ? (m.Sign < 0 ? Side.Right : Side.Left)
                        : Side.Top);
                default:
                    return (Shape.MultiwayArm, side);
            }
        }

        private int MultiwayStep(EdgePlan p)
        {
            var (s, m) = _multiwayRole[p.Spec.Id];
            var sign = m.Sign != 0 ? m.Sign : s.Sign;
            // Direct and Through members step one unit in their sign; arms step further by index.
            // For example, a Drop at index 2 with sign -1 gives -3.
            return m.Kind is MultiwayKind.Direct or MultiwayKind.Through ? sign : sign * (m.Index + 1);
        }

        private void MultiwayFlow(DifferenceSystem<string, string> sys,
            Dictionary<NodeId, Variable> v, Dictionary<NodeId, int> rows, Dictionary<int, Dyadic> halves)
        {
            // When nothing was placed, no constraints are added.
            if (_multiwayParts == null)
            {
                return;
            }

            // The bus map starts empty on each call. BusOf uses whatever this pass records and
            // otherwise falls back.
            _multiwayBus = new Dictionary<string, Term>();
            var host = new FlowHost(this, sys, v, rows, halves);
            foreach (var d in _multiwayParts.Values)
            {
                MultiwayRows.Emit(d, host, _d, LT, Unlabelled, () => _b.Step());
            }
        }

        /// <summary>
        /// Propagates track offsets from each decision to the nodes its cross values name, as the
        /// decision offset plus the relative cross value. For example, an offset of 2 with a
        /// relative value of -1/2 gives 3/2. Returns true only when some node received a new
        /// offset, so the caller can repeat the pass until nothing changes.
        /// </summary>
        private bool MultiwayTrackOffsets(Dictionary<NodeId, Dyadic> off)
        {
            var parts = _multiwayParts;
            if (parts == null)
                return false;
            _multiwayCross ??= new Dictionary<NodeId, Dictionary<MultiwayVar, Dyadic>>();
            bool changed = false;
            foreach (var d in parts.Values)
            {
                if (!off.TryGetValue(d.Decision, out var offset))
                    continue;
                // PlaceMultiway fills _multiwayParts and _multiwayCross for the same decision, so
                // this lookup finds the entry.
                foreach (var (key, rel) in _multiwayCross[d.Decision])
                {
                    // Only Cross variables for other nodes carry over; spine entries and the
                    // decision's own entry are skipped.
                    if (key.Kind != MultiwayVarKind.Cross || key.Node.Equals(d.Decision))
                        continue;
                    var o = Add(offset, rel);
                    if (off.TryGetValue(key.Node, out var previous))
                    {
                        // A repeated equal offset is accepted, but two different offsets for one
                        // node fail.
                        if (previous != o)
                        {
                            throw new Failure("RelativeGeometryInconsistent", "node " + key.Node.Value + " gets two " +
                                "track offsets, " + previous + " and " + o + " (multiway-split/1)");
                        }
                    }
                    else
                    {
                        off[key.Node] = o;
                        changed = true;
                    }
                }
            }

            return changed;
        }

        /// <summary>
        /// Without a recorded bus, the bus row defaults to LT beyond d's half-height, measured from
        /// d.
        /// </summary>
        private Term BusOf(MultiwayStructure s) =>
            _multiwayBus != null && _multiwayBus.TryGetValue(s.Name, out var b) ? b : new Term(s.Decision, Add(HH(s.Decision), LT));

        /// <summary>
        /// A missing cross value counts as Zero.
        /// </summary>
        private Dyadic CrossOf(NodeId d, MultiwayVar x) =>
            _multiwayCross != null && _multiwayCross.TryGetValue(d, out var v) && v.TryGetValue(x, out var c) ? c : Zero;

        /// <summary>
        /// Returns the route as a list of (x term, y term) points, each relative to a node. The
        /// port value Zero is the node's own coordinate.
        /// </summary>
        private List<(Term, Term)> MultiwayPoints(EdgePlan p)
        {
            var (s, m) = _multiwayRole[p.Spec.Id];
            var u = p.Spec.From;
            NodeId @v;
            @v = p.Spec.To;
            var port = Zero;
            // On the bus site, every route leaves u at the centre of its +HH side. Direct and
            // Through members go straight to the -HH side of v.
            if (s.Site == 0)
            {
                switch (m.Kind)
                {
                    case MultiwayKind.Direct:
                    case MultiwayKind.Through:
                        return
                        [
                            (new Term(u, port), new Term(u, HH(u))),
                            (new Term(v, port), new Term(v, -HH(v))),
                        ];
                    default:
                        var bus = BusOf(s);
                        // A Continue arm goes to the bus, then along it into v's side: +HW(v) when
                        // its sign is negative and -HW(v) otherwise, matching MultiwayArrival.
                        if (m.Kind == MultiwayKind.Continue)
                        {
                            return
                            [
                                (new Term(u, port), new Term(u, HH(u))),
                                (new Term(u, port), bus),
                                (new Term(v, m.Sign < 0 ? HW(v) : -HW(v)), bus),
                            ];
                        }

                        // Other bus arms go to the bus, along it to v's x, and then into v at
                        // -HH(v).
                        return
                        [
                            (new Term(u, port), new Term(u, HH(u))),
                            (new Term(u, port), bus),
                            (new Term(v, port), bus),
                            (new Term(v, port), new Term(v, -HH(v))),
                        ];
                }
            }

            // On the side sites, the trunk leaves u at its side facing the sign, at u's own
            // height.
            int sign = s.Sign;
            var trunk =
                (new Term(u, sign > 0 ? HW(u) : -HW(u)), new Term(u, port));
            switch (m.Kind)
            {
                case MultiwayKind.Direct:
                case MultiwayKind.Through:
                    return
                    [
                        trunk,
                        (new Term(v, sign > 0 ? -HW(v) : HW(v)), new Term(v, port)),
                    ];
                default:
                    // The spine's x comes from the cross values, and is Zero when no value was
                    // recorded.
                    var spine = CrossOf(s.Decision, MultiwayVar.Spine(s.Name));
                    // A Continue arm goes across to the spine, then along it to v's -HH side.
                    if (m.Kind == MultiwayKind.Continue)
                    {
                        return
                        [
                            trunk,
                            (new Term(u, spine), new Term(u, port)),
                            (new Term(u, spine), new Term(v, -HH(v))),
                        ];
                    }

                    // Other arms go across to the spine, along it to v's height, and then across
                    // into v's near side.
                    return
                    [
                        trunk,
                        (new Term(u, spine), new Term(u, port)),
                        (new Term(u, spine), new Term(v, port)),
                        (new Term(v, sign > 0 ? -HW(v) : HW(v)), new Term(v, port)),
                    ];
            }
        }

        /// <summary>
        /// A through shape gets just its arrival direction, an arm end gets arrive and leave, and
        /// an arm gets arrive, leave, arrive. For example, From Bottom with sign -1 as MultiwayArm
        /// gives "+Y -X +Y", and From Right as MultiwayArmEnd gives "+X +Y".
        /// </summary>
        private static string MultiwayWord(EdgePlan p)
        {
            var arrive = p.From == Side.Bottom ? "+Y" : p.From == Side.Right ? "+X" : "-X";
            var leave = p.From == Side.Bottom ? (p.Sign > 0 ? "+X" : "-X") : "+Y";
            return p.Shape == Shape.MultiwayThrough ? arrive
                : p.Shape == Shape.MultiwayArmEnd ? arrive + " " + leave
                : arrive + " " + leave + " " + arrive;
        }
    }
}
