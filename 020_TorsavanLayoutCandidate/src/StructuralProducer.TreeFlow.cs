/*
 * Builds the tree-specific parts of a layout: difference constraints along each axis for decision
 * splits and fan-ins, a label box for split branches, and a check that routed edges really form
 * the assumed tree shape. TreeFlow and TreeCross both walk FamilyTrees() and feed sys from the
 * same (tree, ordered, straight) triples. CheckTrees works on routed points and throws Failure
 * when members do not share an endpoint and a junction, or leave too little room. The second half
 * takes a multiway-order/1 choice. TakeMultiway validates it against the slot before filling the
 * multiway fields, and the Multiway* predicates read those fields and answer false until it has
 * run.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

public static partial class StructuralProducer
{
    private sealed partial class Run
    {
        /// <summary>
        /// Adds constraints that use the labels' Y sizes. Each AddConstraint call passes its
        /// variables in the order TreeGe uses for low then high. Splits get constraints here only
        /// when placed at Top; fan-ins only at Top, or at Bottom when a straight member exists.
        /// </summary>
        private void TreeFlow(DifferenceSystem<string, string> sys, Dictionary<NodeId, Variable> v)
        {
            if (_treeRole is null) return;
            foreach (var (tree, ordered, straight) in FamilyTrees())
            {
                _b.Step();
                // A tree with no turning members has no junction, and ordered[0] is read below.
                if (ordered.Count == 0) continue;
                if (tree.Family == "decision-split/1")
                {
                    if (tree.Place == Side.Top)
                    {
                        var decision = tree.Node;
                        // Every turning branch target is held off the decision by HH(decision)
                        // plus TrunkRoom(tree), the same room CheckTrees demands of the routed
                        // trunk.
                        foreach (var member in ordered) sys.AddConstraint(v[decision], v[member.Spec.To], Add(HH(decision), TrunkRoom(tree)), Why("SplitTrunk", member.Spec.Id.Value));
                        if (straight is not null)
                        {
                            // The junction is taken from the first turning member's target;
                            // CheckTrees rejects routes whose turning members turn at different
                            // points.
                            var junction = ordered[0].Spec.To;
                            // A SideUp straight branch needs HH of its target plus the larger of
                            // JunctionSpacing and ProtectedArrival beyond the junction; any other
                            // shape needs only JunctionSpacing.
                            var gap = straight.Shape == Shape.SideUp ? Add(HH(straight.Spec.To), Max(JunctionSpacing, ProtectedArrival)) : JunctionSpacing;
                            sys.AddConstraint(v[junction], v[straight.Spec.To], gap, Why("SplitBeyondJunction", straight.Spec.Id.Value));
                        }
                    }
                    continue;
                }
                if (tree.Place == Side.Top)
                {
                    // For a fan-in at Top, the join node and the first turning member's source
                    // bracket the shared tail, which must span HH(into) plus LT, the same LT that
                    // CheckTrees enforces on the routed tail.
                    var into = tree.Node; var junction = ordered[0].Spec.From;
                    sys.AddConstraint(v[into], v[junction], Add(HH(into), LT), Why("SinkTail", ordered[0].Spec.Id.Value));
                    if (straight is not null)
                    {
                        // A labelled straight member needs _d, its label's Y size and
                        // LabelToJunction; an unlabelled one needs the larger of _d and
                        // JunctionSpacing. Either gap is added to HH(outOf).
                        var outOf = straight.Spec.From; var gap = straight.Spec.HasLabel ? Add(Add(_d, _label[straight.Spec.Id].Y), LabelToJunction) : Max(_d, JunctionSpacing);
                        sys.AddConstraint(v[junction], v[outOf], Add(HH(outOf), gap), Why("SinkStraightBeforeJunction", straight.Spec.Id.Value));
                    }
                }
                else if (tree.Place == Side.Bottom)
                    if (straight is not null)
                    {
                        // At Bottom a SideDown straight needs only JunctionSpacing and a labelled
                        // SideUp straight needs room for its label; any other case adds nothing.
                        var above = straight.Spec.From; var below = ordered[0].Spec.From;
                        if (straight.Shape == Shape.SideDown) sys.AddConstraint(v[above], v[below], JunctionSpacing, Why("FanInBehindJunction", straight.Spec.Id.Value));
                        if (straight.Shape == Shape.SideUp && straight.Spec.HasLabel)
                            sys.AddConstraint(v[above], v[below], Add(Add(Add(HH(above), _d), _label[straight.Spec.Id].Y), LabelToJunction), Why("FanInLabelBeforeJunction", straight.Spec.Id.Value));
                    }
            }
        }

        /// <summary>
        /// Adds the counterpart constraints using the labels' X sizes. Every one goes through
        /// TreeGe, so a single sign decides which node is the low variable and which the high one.
        /// </summary>
        private void TreeCross(DifferenceSystem<string, string> sys, Dictionary<NodeId, Variable> v)
        {
            if (_treeRole is null) return;
            foreach (var (tree, ordered, straight) in FamilyTrees())
            {
                _b.Step();
                if (ordered.Count == 0) continue;
                if (tree.Family == "decision-split/1")
                {
                    if (tree.Place is Side.Left or Side.Right)
                    {
                        // Right gives +1, keeping decision as TreeGe's low variable; Left gives
                        // -1, which swaps the pair.
                        var sign = tree.Place == Side.Right ? 1 : -1; var decision = tree.Node; var first = ordered[0].Spec.To;
                        foreach (var member in ordered) TreeGe(sys, v, decision, member.Spec.To, sign, Add(HW(decision), TrunkRoom(tree)), "SplitTrunk", member.Spec.Id.Value);
                        if (straight is not null)
                        {
                            // Here SideDown gets plain JunctionSpacing and every other shape the
                            // larger gap, the reverse of the test in TreeFlow.
                            var gap = straight.Shape == Shape.SideDown ? JunctionSpacing : Add(HW(straight.Spec.To), Max(JunctionSpacing, ProtectedArrival));
                            TreeGe(sys, v, first, straight.Spec.To, sign, gap, "SplitBeyondJunction", straight.Spec.Id.Value);
                        }
                    }
                    continue;
                }
                if (tree.Place is Side.Left or Side.Right)
                {
                    if (straight is not null)
                    {
                        // Fan-ins map sides the other way from splits: Left gives +1, making the
                        // straight member's source the low variable and the first turning member's
                        // source the high one.
                        var sign = tree.Place == Side.Left ? 1 : -1; var lows = straight.Spec.From; var last = ordered[0].Spec.From;
                        var gap = JunctionSpacing;
                        // An Across straight adds HW(lows) and, if labelled, the larger of
                        // JunctionSpacing and the label clearance _d plus label X plus
                        // LabelToJunction; other shapes keep JunctionSpacing.
                        if (straight.Shape == Shape.Across) gap = Add(HW(lows), straight.Spec.HasLabel ? Max(JunctionSpacing, Add(Add(_d, _label[straight.Spec.Id].X), LabelToJunction)) : JunctionSpacing);
                        TreeGe(sys, v, lows, last, sign, gap, "FanInBehindJunction", straight.Spec.Id.Value);
                    }
                    continue;
                }
                // At Top each turning member's source is held apart from the join node on its own
                // Sign side, with label clearance when labelled and _d alone otherwise.
                if (tree.Place == Side.Top) { var decision = tree.Node; foreach (var member in ordered) TreeGe(sys, v, member.Spec.From, decision, member.Sign, Add(HW(member.Spec.From), member.Spec.HasLabel ? Add(Add(_d, _label[member.Spec.Id].X), LabelToJunction) : _d), "FanInLabelBeforeJunction", member.Spec.Id.Value); continue; }
                // Remaining places constrain only labelled members, each by the same label
                // clearance.
                foreach (var member in ordered.Where(t => t.Spec.HasLabel)) TreeGe(sys, v, member.Spec.From, tree.Node, member.Sign, Add(HW(member.Spec.From), Add(Add(_d, _label[member.Spec.Id].X), LabelToJunction)), "FanInLabelBeforeJunction", member.Spec.Id.Value);
            }
        }

        /// <summary>
        /// With sign -1, low a and high b are passed as (b, a), so w applies in the opposite
        /// direction.
        /// </summary>
        private static void TreeGe(DifferenceSystem<string, string> sys, Dictionary<NodeId, Variable> v, NodeId low, NodeId high, int sign, Dyadic w, string rule, string key)
        { if (sign > 0) sys.AddConstraint(v[low], v[high], w, Why(rule, key)); else sys.AddConstraint(v[high], v[low], w, Why(rule, key)); }

        private (Term A, Term B, Term C, Term D, int I, Dyadic N) SplitLabel(EdgePlan p)
        {
            (var across, var along) = _label[p.Spec.Id]; var opening = p.Spec.From;
            if (p.Tree.Place == Side.Top)
            {
                var zC = Add(HH(opening), _d);
                return (new Term(opening, -Half(across)), new Term(opening, Half(across)), new Term(opening, zC), new Term(opening, Add(zC, along)), 0, Add(_d, Half(along)));
            }
            var gap = Add(_d, Half(across)); var sign = p.Tree.Place == Side.Right ? Add(HW(opening), gap) : -Add(HW(opening), gap);
            return (new Term(opening, Sub(sign, Half(across))), new Term(opening, Add(sign, Half(across))), new Term(opening, -Half(along)), new Term(opening, Half(along)), 0, gap);
        }

        /// <summary>
        /// The anchor is each member's first routed point for a split and its last for a fan-in;
        /// the junction is the next point inward. Every member must share the anchor, and every
        /// turning member must share the junction.
        /// </summary>
        private void CheckTrees(Dictionary<EdgeId, List<(Dyadic X, Dyadic Y)>> routes, Dictionary<EdgeId, (Dyadic ALo, Dyadic AHi, Dyadic BLo, Dyadic BHi, int I, Dyadic Z)> labels)
        {
            foreach (var (tree, ordered, straight) in FamilyTrees())
            {
                _b.Step(); var split = tree.Family == "decision-split/1";
                var anchor = split ? routes[tree.Members[0].Spec.Id][0] : routes[tree.Members[0].Spec.Id][^1];
                if (ordered.Count == 0 || tree.Members.Any(m => (split ? routes[m.Spec.Id][0] : routes[m.Spec.Id][^1]) != anchor))
                    throw new Failure("TreeShapeNotSupported", $"{tree.Family} at {tree.Node.Value}: the members do not share one midpoint and turn at one junction");
                var junction = split ? routes[ordered[0].Spec.Id][1] : routes[ordered[0].Spec.Id][^2];
                if (ordered.Any(t => (split ? routes[t.Spec.Id][1] : routes[t.Spec.Id][^2]) != junction))
                    throw new Failure("TreeShapeNotSupported", $"{tree.Family} at {tree.Node.Value}: the turning members {string.Join(", ", ordered.Select(t => t.Spec.Id.Value))} turn at different points");
                // travel is the Manhattan length of the shared trunk or tail. A straight member
                // whose inward point is no farther than this from the anchor has not passed the
                // junction.
                var travel = Manhattan(junction, anchor);
                if (straight is not null && Manhattan(split ? routes[straight.Spec.Id][1] : routes[straight.Spec.Id][^2], anchor) <= travel)
                    throw new Failure("TreeShapeNotSupported", $"{tree.Family} at {tree.Node.Value}: the straight member {straight.Spec.Id.Value} does not pass the junction");
                if (split)
                {
                    if (travel < TrunkRoom(tree)) throw new Failure("DecisionSplitTrunkTooShort", $"the trunk of {tree.Node.Value} is {travel.ToFractionString()} from its {tree.Place} midpoint to its junction; its label needs {TrunkRoom(tree).ToFractionString()}");
                    continue;
                }
                if (travel < LT) throw new Failure("LanedFanInTailTooShort", $"the tail into {tree.Node.Value} {tree.Place} is {travel.ToFractionString()}; LT is {LT.ToFractionString()}");
                // Per-member branch geometry: a member's label level with the junction must sit clear of the shared tail between the junction and the join, and at least LabelToJunction from the junction.
                foreach (var m in tree.Members)
                {
                    if (!labels.TryGetValue(m.Spec.Id, out var lab)) continue;
                    // lab.I picks the carrier segment. A segment whose ends share Y compares the A
                    // bounds with the junction's X; otherwise the B bounds are compared with its
                    // Y.
                    var route = routes[m.Spec.Id]; var along = route[lab.I].Y == route[lab.I + 1].Y;
                    (var lo, var hi) = along ? (lab.ALo, lab.AHi) : (lab.BLo, lab.BHi);
                    (var at, var across) = along ? (junction.X, junction.Y) : (junction.Y, junction.X);
                    // Example: the carrier shares Y, A spans 10 to 20, the junction's Y lies
                    // within B and its X is 5, and the anchor's X is 40. Then leg is 5 and the
                    // span overlaps the tail from 5 to 40, so onTail fails. With the anchor at X
                    // 0, onTail is false and only leg 5 below LabelToJunction could fail.
                    var beside = along ? across >= lab.BLo && across <= lab.BHi : across >= lab.ALo && across <= lab.AHi;
                    var leg = at < lo ? Sub(lo, at) : at > hi ? Sub(at, hi) : Zero;
                    var end = along ? anchor.X : anchor.Y;
                    var onTail = beside && Max(lo, Min(at, end)) < Min(hi, Max(at, end));
                    if (onTail || beside && leg < LabelToJunction)
                        throw new Failure("LanedFanInBranchTooShort", $"the label of {m.Spec.Id.Value} is {leg.ToFractionString()} along its carrier from the junction into {tree.Node.Value}" + (onTail ? ", on the shared tail" : "") + "; its own branch needs 13.5");
                }
            }
        }

        /// <summary>
        /// Each absolute difference is taken as the larger of the difference and its negation:
        /// (1,2) to (4,0) gives 3 plus 2, which is 5.
        /// </summary>
        private static Dyadic Manhattan((Dyadic X, Dyadic Y) p, (Dyadic X, Dyadic Y) q)
            => Add(Max(Sub(p.X, q.X), Sub(q.X, p.X)), Max(Sub(p.Y, q.Y), Sub(q.Y, p.Y)));

        private TreeChoice FamilyChoice(TreePlan tree)
        {
            // If the place has no physical mapping, physical keeps its default value.
            PlaceMap.ToPhysical(_map, tree.Place).TryGetValue(out PhysicalPlace physical);
            var straight = tree.Members.FirstOrDefault(m => RoleOf(m) == TreeRole.Straight);
            // Straight is the first member whose role is Straight, or null if there is none;
            // member ids keep the order of Members.
            return new TreeChoice(tree.Join, tree.Node, physical, ImmutableCollectionsMarshal.AsImmutableArray(tree.Members.Select(m => m.Spec.Id).ToArray())) { Family = tree.Family, Straight = straight?.Spec.Id };
        }

        /// <summary>
        /// Returns false until TakeMultiway has created the role map; the same holds for the target
        /// set below.
        /// </summary>
        private bool MultiwayMember(EdgePlan p) => _multiwayRole is not null && _multiwayRole.ContainsKey(p.Spec.Id);

        private bool MultiwayHorizontal(EdgePlan p) => p.Shape == Shape.MultiwayThrough && (p.From is Side.Left or Side.Right) && MultiwayMember(p);

        private bool MultiwayPlaced(NodeId n) => _multiwayTargets is not null && _multiwayTargets.Contains(n);

        private Failure MultiwayPlaceConflict(int conflicts)
            => new Failure("MultiwayPlaceConflict", $"multiway-split/1 slot {_slot}: its survey met {Inv.S(conflicts)} place conflict(s); no R3b alternative is planned for a multiway slot");

        /// <summary>
        /// Scans the chosen decisions linearly and returns false before any choice is taken.
        /// </summary>
        private bool MultiwayFamily(NodeId d)
        {
            if (_multiway is null) return false;
            foreach (var part in _multiway.Decisions) if (part.Decision.Equals(d)) return true;
            return false;
        }

        private void TakeMultiway()
        {
            var discovery = MultiwayDomain.Discovered(_req, _b, SharedStretches && _v4 && _slot.SharedStretch);
            // The message holds every out-of-projection entry. The code is
            // MultiwayAuthoredFlowStartName when the first entry starts with that text by ordinal
            // comparison, and MultiwayDecisionOutsideProjection otherwise.
            if (!discovery.OutsideProjection.IsEmpty)
                throw new Failure(discovery.OutsideProjection[0].StartsWith(MultiwayAuthoredFlowStartName, StringComparison.Ordinal) ? MultiwayAuthoredFlowStartName : "MultiwayDecisionOutsideProjection", string.Join("; ", discovery.OutsideProjection));
            var choice = MultiwayDomain.Parse(discovery, _slot.Multiway.Items, _b, out var error);
            if (choice is null) throw new Failure("ArrangementOutOfRange", $"multiway-order/1 block {_slot.Multiway}: {error}");
            // The multiway block must be the slot's only arrangement setting; any arrangement
            // number, roles, forks, rows, sink rows, positive place or regions reject it.
            if (_slot.Arrangement != 0 || !_slot.Roles.IsEmpty || !_slot.Forks.IsEmpty || !_slot.Rows.IsEmpty || _slot.SinkRows != 0 || _slot.Place > 0 || _slot.Regions.HasValue)
                throw new Failure("ArrangementOutOfRange", $"multiway-order/1 block {_slot.Multiway} in a slot that is not a global-row multiway slot: {_slot}");
            // An empty incoming vector counts as all-back. Level 0 requires all-back; level 1 with
            // canonical topology and all-back is rejected as naming a level-0 choice.
            var allBack = _slot.Incoming.IsEmpty || AllBackIncoming();
            if (choice.Level == 0 && !allBack)
                throw new Failure("ArrangementOutOfRange", $"multiway-order/1 block {_slot.Multiway}: a level-0 vector with an incoming choice that is neither empty nor every arrival at the back site");
            if (choice.Level == 1 && choice.CanonicalTopology && allBack)
                throw new Failure("ArrangementOutOfRange", $"multiway-order/1 block {_slot.Multiway}: a level-1 vector naming a level-0 choice");
            // Every check above runs before any field is assigned, so a Failure leaves the
            // multiway state as it was.
            _multiway = choice;
            _sharedDecisions = discovery.Shared;
            _multiwayParts = new Dictionary<NodeId, MultiwayDecisionPlan>();
            _multiwayRole = new Dictionary<EdgeId, (MultiwayStructure, MultiwayMember)>();
            _multiwayTargets = new HashSet<NodeId>();
            // Each chosen decision is removed from _threeWay; the ! assumes that set exists here.
            foreach (var part in choice.Decisions) { _b.Step(); _threeWay!.Remove(part.Decision); }
            if (!_slot.Incoming.IsEmpty) TakeIncomingVector(_slot.Incoming, _slot.Constructions);
            Note("multiway-order/1", $"level {Inv.S(choice.Level)}, {string.Join("; ", choice.Decisions.Select(MultiwayText))}");
        }

        /// <summary>
        /// Example: decision D with branches e1 and e2 at sites 0 and 2, plus a site-0 tree through
        /// t with low a continuing and high b, gives "D sites e1:0,e2:2; tree at site 0 through t
        /// low a continues high b". High lists appear only for site-0 trees.
        /// </summary>
        private static string MultiwayText(MultiwayDecisionChoice part)
            => part.Decision.Value + " sites " + string.Join(",", part.Branches.Select((e, i) => e.Value + ":" + Inv.S(part.Sites[i])))
               + string.Concat(part.Trees.Select(t => "; tree at site " + Inv.S(t.Site)
                   + (t.Through is not null ? " through " + t.Through.Value : "")
                   + " low " + string.Join(",", t.Low.Select(e => e.Value)) + (t.LowContinues ? " continues" : "")
                   + (t.Site == 0 ? " high " + string.Join(",", t.High.Select(e => e.Value)) + (t.HighContinues ? " continues" : "") : "")));

        /// <summary>
        /// Returns true only when Incoming has one entry per offered arrival, Constructions has one
        /// entry per offered group, and every entry is 0. Groups of 2 and 1 edges need Incoming
        /// [0,0,0] and Constructions [0,0].
        /// </summary>
        private bool AllBackIncoming()
        {
            var offered = OfferedIncoming(_req, _returns, () => _b.Step()).Item1;
            var arrivals = 0;
            foreach (var (_, edges) in offered) arrivals += edges.Length;
            if (_slot.Incoming.Length != arrivals || _slot.Constructions.Length != offered.Count) return false;
            foreach (var choice in _slot.Incoming.Items) { _b.Step(); if (choice != 0) return false; }
            foreach (var choice in _slot.Constructions.Items) { _b.Step(); if (choice != 0) return false; }
            return true;
        }
    }
}
