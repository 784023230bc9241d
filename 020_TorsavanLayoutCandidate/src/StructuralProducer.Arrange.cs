using System.Collections.Immutable;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Solver;
using static Torsavan.Layout.Candidate.StructuralProducer;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// r1c/1 — a straight decision branch is a contract
/// (decision-spine/1): on the decision's own column NodeOffset
/// wins over the spine — the branch leaves from top or bottom,
/// turns once on that column, and reaches its target by any
/// later flow rule. Beside that exact contract nothing softens,
/// except process-fork/1: the five local shapes that rule
/// permits for one ordinary fork branch crossing the decision's
/// column — straight on that column, a second turn on the target's
/// own column, the pair with a NodeOffset joint on that column,
/// and the pair's two-turn H with its horizontal segment entering
/// the target on the target's own column row (the six-position
/// example embedded in the Specification). A bend whose first
/// segment already ends on its target's lane — straight, DOWN,
/// or a returning UP — is not one of the permitted shapes: the
/// decision turn would be the bend's second turn. A
/// process-fork/1 branch straight on that column is not flow;
/// it satisfies this rule. The rule is blind to which branch
/// follows in request order (r1c/1 §4); the published same-order
/// shape is implied; it publishes the paired shape position by
/// position: the upper branch above or below, and the closest
/// veil over a lower branch is the lower-side HonorsVeil. Beside
/// it — other branch counts, other relative orders, other
/// directions — is route-debt rules/73. The remaining forward
/// edges then take Across → Down → Around. r1c/5 — the
/// subtrees a side solve placed already hold their straight
/// flow column and answer for their own branches here, and a
/// merge-decision feeder placed on its target's upstream
/// channel (r1c/7) is exempt for the same reason. r2 — only return
/// edges here. r3 — entries onto straight flow aim at the target's
/// own column: a fan-in flow edge lands straight at column depth
/// when its source lane sits exactly one step along the line;
/// otherwise it turns once on that column and lands with a
/// straight segment. Entries that do turn on the target's column
/// still take Across before Down. r1c/4: Bend defers to the
/// terminal's corridor span.
/// </summary>
public static partial class StructuralProducer
{
    private sealed partial class Run
    {
        /// <summary>
        /// Runs one candidate arrangement end to end: picks the arrangement entry for this slot,
        /// then places decision branches (R1), returns (R4), straight forward edges (R2 and the
        /// in-lane straight rule), joins (R3), then every still-unassigned edge, and finally
        /// rejects any forward branch left in a shape it cannot draw. The order matters because
        /// each pass only assigns edges an earlier pass left open, and several passes read the
        /// shapes already set.
        /// </summary>
        private void Arrange()
        {
            // Depths run before anything else, since the passes below read them.
            Depths();
            if (Regional) RegionStart();
            // r1c/20: the R1 walk visits the submitted decisions in
            // decision-arrangement/1 — document order by default;
            // extended-order/2's request order when its rule is admitted
            // (WithDecisionArrangement).
            var branching = _v4
                ? new List<NodeId>()
                : [.. _req.Nodes.Where(n => n.Kind == ShapeKind.Decision).Select(n => n.Id)];
            // Without _v4, arrangement 0 means no decision swap; arrangement k from 1 to the
            // decision count picks the k-th decision in document order. For example, with 3
            // decisions, arrangement 2 picks the second. Any value past that count leaves decision
            // null, so the tee branch below can claim it.
            var decision = _v4 || _slot.Arrangement < 1 || _slot.Arrangement > branching.Count ? null
                : branching[_slot.Arrangement - 1];
            // Tees are only computed when _v2 is set; otherwise the list is empty, so no tee index
            // can match.
            var tees = _v2 ? Tees() : [];
            Dictionary<NodeId, (Side Into, EdgeId Edge)>? sites;
            if (_v4)
            {
                // Arrangement: a principal term one of whose branches either
                // turns into the spine or leaves sideways at once defines a
                // node beside the spine; that node's later own edges may
                // leave straight along the column (sirl-d7/52's decision and
                // its out-of-decision feeder are the reference).
                _threeWay = [.. ThreeWayDecisions(_req, _returns, () => _roleSites = null)];
                // Licensing runs before ArrangementOrder because the licences it fills are passed
                // to SpaceBent and ArrangementOrder just below.
                Licensing();
                // extended-order/2 is not separation/1's exclusive mode:
                // cross-tree and public-placement-family precedence may
                // both publish in one arrangement, every member drawn once
                // (sir-42/43). Side solving still needs a pure-tree request.
                var arrangement = ArrangementOrder(_req, _returns, () => _roleSites = null,
                    SpaceBent(_req, _licences), View, _ctx, _licences, NewFamilies);
                var entry = EntryAt(arrangement, Regional ? 0 : _slot.Arrangement);
                // separation/2's laned placement wave is ordered ahead of
                // every listed node when newly admitted (r1c/2's wave, whose
                // limit is r1c/2). It is offered only when no release is
                // admitted and the arrangement's listed units are all
                // drawn: this cell's mission is the wave's union with the
                // four pair units (rollup/41).
                PlacementFamily? laned = null;
                // The laned placement wave is only offered past the listed arrangements. For
                // example, with 5 offered entries and a laned wave of 3 units, slots 5, 6 and 7
                // pick units 0, 1 and 2. It also needs empty role, fork and incoming vectors and
                // no View.
                if (entry == null && NewFamilies && View == null
                    && _slot.Arrangement >= Offered(arrangement)
                    && (laned = LanedPlacement(_req, _returns, () => _roleSites = null, _licences)) != null
                    && _slot.Arrangement - Offered(arrangement) < laned.Count
                    && _slot.Roles.IsEmpty && _slot.Forks.IsEmpty && _slot.Incoming.IsEmpty)
                {
                    var unit = _slot.Arrangement - Offered(arrangement);
                    // Only the wave's first unit with no sink rows counts as the normal choice,
                    // and a non-probe run of it only counts.
                    _normalChoice = unit == 0 && _slot.SinkRows == 0;
                    _countOnly = !Probe && _normalChoice;
                    TakePlacement(laned, unit);
                    entry = new ArrangementEntry(ArrangementKind.Placement, null, 0);
                }
                // The role vector takes the slot right after the laned wave. When no laned wave
                // was built, that is the first slot past the offered list.
                if (entry == null && NewFamilies && View == null
                    && !_slot.Roles.IsEmpty && _slot.Arrangement >= Offered(arrangement)
                    && _slot.Arrangement - Offered(arrangement) == (laned?.Count ?? 0))
                {
                    var roles2 = LanedRolesTwo(_req, _returns, () => _roleSites = null, _licences, laned);
                    if (roles2 != null && roles2.Offered)
                    {
                        TakeRoleVector(roles2, _slot.Roles);
                        entry = new ArrangementEntry(ArrangementKind.Placement, null, 0);
                    }
                }
                // sir-49: the plain decision terminal's own own edges
                // join their forks' words above — no wholly-unplaced
                // guard, since the own edges precede every fork. sir-4's
                // decision-reaching forks are the other requests this
                // word names: the first wave of either kind off the
                // decision is its incoming vector (E01's two subtree
                // forks' own edges are the other requests either way).
                if (entry == null && NewFamilies && View == null
                    && !(_slot.Forks.IsEmpty && _slot.Incoming.IsEmpty)
                    && _slot.Roles.IsEmpty
                    && _slot.Arrangement == ForkWaveIndex(arrangement, ref laned))
                {
                    if (!_slot.Forks.IsEmpty) TakeForkVector(_slot.Forks);
                    if (!_slot.Incoming.IsEmpty)
                        TakeIncomingVector(_slot.Incoming, _slot.Constructions);
                    entry = new ArrangementEntry(ArrangementKind.ProcessFork, null, 0);
                }
                // When no pass above claimed the slot, the arrangement index is out of range.
                // Failing here keeps an unmatched slot from silently drawing the default
                // arrangement.
                var e = entry ?? throw new Failure("ArrangementOutOfRange",
                    "arrangement " + Inv.S(_slot.Arrangement) + " of "
                    + Inv.S(Offered(arrangement)) + " in arrangement-order/4");
                if (e.Kind == ArrangementKind.Pair)
                {
                    _4.Pair = (e.Node, e.Second, e.Choice);
                    Note("pair-wave/1", PairName(e));
                }
                else if (e.Kind == ArrangementKind.Bend)
                {
                    // The bend entry is recorded, then replaced by the arrangement entry it names
                    // (e.Choice). All later steps read that entry, so the bend behaves like its
                    // subject's own fork arrangement.
                    _secondShape = e.Node;
                    Note("bend-licence/2 wave",
                        "bend Right at " + e.Node.Value + " on arrangement " + Inv.S(e.Choice));
                    // The bend arrangement moves in place of its subject's
                    // own fork/merge arrangement; every later rule —
                    // eligibility, the Across pass, the claims and
                    // admissions, preferences, the join rules — reads
                    // one subject exactly as when the licence was one
                    // optional offer. The fork decision is unique per
                    // subject (licences are validated that way), so the
                    // first arrangement naming the subject is its fork.
                    e = arrangement[e.Choice];
                }
                else if (e.Kind is ArrangementKind.Split or ArrangementKind.FanIn
                    or ArrangementKind.Role)
                {
                    TakeTreeOffer(e);
                }
                else if (e.Kind == ArrangementKind.Solved)
                {
                    // A solved arrangement depends on decision bends, so it fails outright when
                    // they are switched off.
                    if (!DecisionBendsOn)
                        throw new Failure("SideSolveOff",
                            "side-solve/1 is off (StructuralOptions.WithoutDecisionBends)");
                    SolvedSlot();
                    TakeSolved();
                }
                // Only a Swap entry restricts the R1 walk to one decision; every other kind walks
                // all decisions.
                decision = e.Kind == ArrangementKind.Swap ? e.Node : null;
                _tee = e.Kind == ArrangementKind.Tee ? tees[e.Choice] : null;
                _rolePick = e.Kind == ArrangementKind.ThreeWay ? (e.Node, e.Choice) : null;
                // Slot 0 is the default arrangement and ProcessFork already named its own shape,
                // so neither gets an arrangement note.
                if (_slot.Arrangement > 0 && e.Kind != ArrangementKind.ProcessFork)
                {
                    Note("arrangement-order/4", e.Kind == ArrangementKind.Pair ? "pair-wave/1 " + PairName(e)
                        : e.Kind + " " + e.Node?.Value
                        + (e.Kind == ArrangementKind.ThreeWay ? " role " + Inv.S(e.Choice) : ""));
                }
                Ladders(decision);
            }
            else
            {
                // Without _v4, tee slots follow the decision slots. For example, with 2 decisions,
                // arrangement 3 is tee 0 and arrangement 4 is tee 1.
                var teeIndex = _slot.Arrangement - 1 - branching.Count;
                _tee = decision == null && teeIndex >= 0 && teeIndex < tees.Count
                    ? tees[teeIndex] : null;
                // Arrangement 0 is always accepted. A positive arrangement that maps to neither a
                // decision nor a tee is out of range.
                if (_slot.Arrangement >= 1 && decision == null && _tee == null)
                    throw new Failure("ArrangementOutOfRange",
                        "arrangement " + Inv.S(_slot.Arrangement));
            }
            // A merge build already in progress takes precedence over the MergeSites derived from
            // the request.
            sites = _mergeBuild ?? MergeSites;
            if (sites is { Count: > 0 }) TakeMerged(sites);
            if (_v4 && !_slot.Multiway.IsEmpty) TakeMultiway();
            if (_fanInOffer is { } stacked) PlaceFanIn(stacked);
            // split-arrival/2 (rollup/149, sir-15): process-fork/1's sibling
            // placement shapes draw their chosen convention at the single
            // sovereign site — here, in identity order over the whole record
            // — and release NOTHING (rollup/146; the k=3 phase-rank face 2 is
            // the one exception, held at the decision's wave). The merge
            // shapes' own/lane builds draw at their own second steps.
            PlaceProcessForks();
            // Merge groups are placed after process forks and before Tail, Around and the R1 walk,
            // so the walk sees their edges as already assigned.
            PlaceMergeGroups();
            // r1c/39's first-pass exit order (sir-74; SPEC.md "Exit order"):
            // the admitted Tail and Around slots draw ahead of the
            // decision's R1 walk — each beside its own fresh tree, moves
            // and preferences none, so the walk below reads them as that
            // tree's own subjects (its own row band, its own turn column)
            // on the paths the walk lays first. The default draws them at
            // the R3 drawing phase, after the whole first pass. process-
            // fork/1's decision subject holds the coalescence token at
            // this slot: its beside tree draws ahead inside the decision's
            // own holding access, and the R1 pass the withdrawn token
            // belonged to runs behind it, with the rest of the drawing,
            // exactly as the first pass would have drawn them there. (A
            // r1c/39 Tail or Around subject raising the same token keeps
            // the ground-minimality deviation its pinned detail records.)
            if (_slot.Tail != 0) TurnTail();
            // Tail and Around slots draw ahead of the R1 walk, so the walk treats their edges as
            // that tree's own subjects.
            if (_slot.Around != 0) RouteAround();
            foreach (var n in _req.Nodes.Where(n => n.Kind == ShapeKind.Decision).Select(n => n.Id))
            {
                // When a Swap picked a decision, every other decision is skipped in this R1 pass;
                // their edges fall to the later passes.
                if (decision != null && !decision.Equals(n)) continue;
                At("R1", n);
                // Each special family (multiway, split, laned roles, role offer) takes the whole
                // decision and skips the ordinary branch handling.
                if (MultiwayFamily(n)) { PlaceMultiway(n); continue; }
                if (_splitOffer is { } split && split.Decision.Equals(n))
                {
                    PlaceSplit(split);
                    continue;
                }
                if (Placing && LanedRoleOf(n) is { } laned)
                {
                    PlaceLanedRoles(laned);
                    continue;
                }
                if (_roleOffer is { } two && two.Decision.Equals(n))
                {
                    PlaceRoles(two);
                    continue;
                }
                // When a fan-in offer or a merge is active, only Right-shaped branches are still
                // open. Without them, every forward out-edge is walked.
                var outgoing = _fanInOffer == null && !Merged ? ListOf(ForwardOut(n))
                    : [.. ForwardOut(n).Where(p => p.Shape == Shape.Right)];
                foreach (var p in outgoing)
                {
                    if (ForwardAround(p)) continue;
                    // Which way the branch is pushed out of the lane is
                    // decided once, here in the decision's own fork pass:
                    // the rest of the placement — every claim that asks
                    // where a branch will enter its target and what a box
                    // is about to own, the ladder's seat, the parallel
                    // edges' corridors — must answer the same question
                    // the attempt will face, and may not re-decide the
                    // push a second time (r1c/9: the admitted bend's
                    // out-claim priced the outer corridor by re-sorting
                    // the very enters the fork then pushed inward).
                    var s = Facing(LaneOf(n), LaneOf(p.Spec.To));
                    // An edge already drawn by a decision bend is not attempted again.
                    if (DecisionBendPlaced(p)) continue;
                    // C4's third ruling (rollup/73, candidate/18 §5.2):
                    // a branch entering a family terminal on its far side
                    // and its draw size would call for the turn directly
                    // onto the rule's line cannot draw; never after a
                    // recorded decision (the ladder CORE above already
                    // stands, and the verdict carries this candidate's
                    // terminal-box Mixed witness), never when a licence owns
                    // it (the ladder's own far-entry carve).
                    if (_v4 && _threeWay.Contains(p.Spec.To) && !_structuralBends.ContainsKey(p.Spec.Id))
                        throw EntryOnSide(p, Opposite(s));
                    // bend-licence/2 (sir-13): the host decision's
                    // licensed bend is drawn on the pinned convention —
                    // turn down onto the host's lane, run ALONG join
                    // depth to the target's lane, enter the target's
                    // `ten` — or not at all when the token is absent,
                    // whatever the ordinary preferences would score.
                    if (_v4 && _structuralBends.TryGetValue(p.Spec.Id, out var licence))
                        Attempt(p, () => StructuralBend(p, s, licence));
                    else Attempt(p, () => DownRightWrap(p));
                }
                // r1c/7's sequence 2: the decision's own forward edges drawn
                // to their nearest side, nearest target box first (then edge
                // id). Two of the declared exceptions hold an edge back: a
                // three-way decision's outgoing edges annex their route-
                // through whole-tree band at the step above their third turn
                // (sir-57/3a60's P5), and an edge bound for a returning
                // decision re-targets its nearest return floor below this
                // arrangement — sirl-074, SPEC.md "Exit order". The returns
                // drawing phase draws the withheld edges in their own
                // sequence (nearest return floor first), choosing each
                // route once the whole drawing below is known.
                var inLane = outgoing.Where(p =>
                    p.Shape == Shape.Right && !MultiwayMember(p)
                    && p.Spec.From.Equals(n)
                    && (_fanInOffer != null || Merged || _v4))
                    .OrderBy(Order, IntOrder).ThenBy(p => p.Spec.Id, EdgeId.Ordinal).ToList();
                // sir-26: no branch of this fork's subtree ends in
                // a cone before this split — every one pushes up-right,
                // right, or down-right instead (rollup/51's zigzag).
                if (SharedTargetWaits(n, inLane)) continue;
                // parallel-branch/4: a branch whose target is a feeder of
                // a current merge decision pushes up-right as a unit ahead
                // of this one, as do ITS ancestors in-lane toward this
                // fork — the walk below reversed so the lane ends first
                // (SPEC.md "Merge precedence"). This widens the gate above to the shared
                // SUCCESSORS of those ancestors and the exits they own
                // (sirl-d6/62/sirl-3a50 "Merge-descendant precedence";
                // sirl-118/sir-15's absent A-first scheduler — and with
                // process-fork/1 this pins the wait itself: in-lane
                // process-fork edges draw ahead of a feeder subject, as
                // ahead of any other in-lane edge).
                if (MergeFlowHeld(n, inLane)) continue;
                // With three or more in-lane branches, _v4 sends them to ThreeWay unless
                // SolvedBranches covers them. Outside _v4, more than two in-lane branches is an
                // unsupported shape.
                if (!_v4 || inLane.Count < 3 || !SolvedBranches(inLane))
                {
                    if (_v4 && inLane.Count >= 3) ThreeWay(n, inLane);
                    else if (inLane.Count > 2)
                        throw new Failure("UnsupportedDecisionShape",
                            "decision " + n.Value + " has " + inLane.Count
                            + " forward branches in its own lane");
                    else
                    {
                    // extended-order/2 and the sink recervoir may publish a
                    // pair side on arrangement that no structural cause
                    // suggests. The fork-branch conveyor stays caused; an
                    // arrangement-only pair uses its bend on the target's
                    // lane — the conveyor's past — even when the other
                    // branch's box ends up there instead.
                    var sunk = inLane.Count == 2 ? PairSide(n) : null;
                    // A pair side published for this decision bypasses every reordering below and
                    // places both branches across.
                    if (sunk is { } lower)
                    {
                        PairAcross(n, inLane[0], inLane[1], lower);
                        continue;
                    }
                    var own = false;
                    if (_v2 && inLane.Count == 2)
                    {
                        // Whichever branch's target is reached from the other target's branch
                        // takes the flow place, which is index 0. The list is reversed only when
                        // the higher branch is the reachable one.
                        var lowerReaches = Reaches(inLane[1].Spec.To, inLane[0].Spec.To);
                        var higherReaches = Reaches(inLane[0].Spec.To, inLane[1].Spec.To);
                        if (higherReaches) inLane.Reverse();
                        if (lowerReaches || higherReaches)
                            Note("R1s " + n.Value, "branch " + inLane[0].Spec.Id.Value
                                + " takes the flow place: its target is reached from "
                                + inLane[1].Spec.To.Value);
                        own = lowerReaches || higherReaches;
                    }
                    // decision-return-ownership/4: a pair of in-lane decisions
                    // either leaving into a returning terminal's own lane band
                    // gives the own-lane BRANCH the flow place (so the
                    // decision's other branch, taking the alternative place,
                    // sits just above the ledger beside the return — sirl-036
                    // case C, r1c/11 §4); otherwise, only while r1c/4's
                    // ladder-until-return has not replaced R1's find-a-place
                    // rule, an entry past a decision is own-lane too, and the
                    // other branch takes the alternative place (SE-R1,
                    // sirl-d7/35). Either reordering yields to a branch taking
                    // the flow place.
                    if (_v4 && inLane.Count == 2) EntryPreference(n, inLane, own);
                    // When neither branch took the flow place by reachability, a first branch
                    // entering an inner terminal yields the flow place to the second.
                    if (inLane.Count == 2 && !own
                        && InnerOf(inLane[0]) is { } innerFirst && InnerOf(inLane[1]) == null)
                    {
                        // After this reverse, inLane[1] is the branch entering the terminal, which
                        // matches the note below.
                        inLane.Reverse();
                        Note("SE-R1 " + n.Value, "branch " + inLane[1].Spec.Id.Value
                            + " enters terminal " + innerFirst.Terminal.Value
                            + " across; branch " + inLane[0].Spec.Id.Value
                            + " takes the flow place");
                    }
                    // parallel-branch/4: when this fork is another merge
                    // decision's incoming target, its own exit into the
                    // merge takes the flow place (SE-R1's rule: be the
                    // limiting factor) — request order never is (issue
                    // #23, sirl-07f's reference drawing returns the pair
                    // and puts the merge exit last, past its own slot in
                    // request order).
                    if (inLane.Count == 2 && n.Equals(decision)) inLane.Reverse();
                    // r1c/7's adjacent rules (SPEC.md "Region edges"): an
                    // edge waiting on a region belongs with that region's
                    // flow — and a region's internal spine belongs first
                    // along the channel its two branches ride; r1c/17h's
                    // role hold back may read again and draw this role
                    // once only when nothing crosses the ranks between.
                    // The returning floor may still defer such an edge
                    // always (candidate/18 §2.4).
                    if (RegionSplit(n, inLane, own)) continue;
                    // r1c/57 (sirl-d7/66; candidate/53 §4): a fork role's
                    // declared jump DIP hands the fork's own entry onto the
                    // region_edge/31 carriage past its after-fork, and
                    // RegionEntry above aims this fork's role entry at that
                    // same column — both situations share the rule, and the
                    // lower-side branch is the gated one. RolesFirstSubject
                    // claims a held branch's new role side while the fork's
                    // own edge is still unplaced; the later drawing checks
                    // free channel space, so the drawn two-inset form either
                    // counts the facing-only layer above every ought-not-to-
                    // cross cell the reserved shift band's feeder then cannot
                    // cross (sir-12; candidate/24), with the eligible breadth,
                    // or terminates in ExactCollision — never NoColumnus,
                    // Veil or Crossing. How the withheld edge is drawn
                    // (sir-21/34: the shift is on the jump channel only, the
                    // mirrored lead column to the fork's lower jump column,
                    // the terminal seated IN that half-open column span) is
                    // drawing-time, not claim-time (rollup/121); every
                    // ordinary access outside the admitted family holds the
                    // withheld edge whole.
                    var held = RegionRole(n, inLane, own);
                    // A tee on this decision places both branches itself. The first gets the true
                    // flag and the second the false flag.
                    if (_tee is { } tee && tee.outer.Equals(n))
                    {
                        Attempt(inLane[0], () => TeeBranch(n, inLane[0], true));
                        Attempt(inLane[1], () => TeeBranch(n, inLane[1], false));
                        continue;
                    }
                    // region-exit/1's second step: a branch into a region's
                    // entry (nearest input port first, then its pipeline
                    // fork place) draws after its region is drawn, in the
                    // returning floor's startup.
                    if (inLane.Count == 1 && RegionBranch(inLane[0])) continue;
                    // A lone branch held for its flow place is left for a later pass.
                    if (inLane.Count == 1 && FlowPlaceHeld(n, inLane[0])) continue;
                    // The flow-place branch at index 0 is drawn first, unless a region entry holds
                    // it back or a decision bend already placed it.
                    if (inLane.Count >= 1 && !RegionEntryHeldBack(n, inLane[0])
                        && !DecisionBendPlaced(inLane[0]))
                        Attempt(inLane[0], () => UpRightWrap(inLane[0]));
                    // When SpaceSide gives a bend, the second branch takes the same UpRightWrap
                    // with that bend instead of a ladder side.
                    if (inLane.Count == 2 && SpaceSide(n) is { } bend)
                    {
                        var later = inLane[1];
                        Attempt(later, () => UpRightWrap(later, bend));
                        continue;
                    }
                    if (inLane.Count == 2)
                    {
                        // r1c/27: a plain branch (no dip) during a ladder
                        // defers its pipeline-fork entry onto the ABOVE
                        // corridor — the veil shift and offered-column
                        // disagreement its own edge will draw are handled
                        // on its own edge (sirl-00c/32, sir-47).
                        var later = inLane[1];
                        // The ladder's stored side is used only when this ladder's region is the
                        // second branch itself.
                        var onLadder = _ladders.TryGetValue(n, out var over)
                            && over.Region.Equals(later.Spec.Id);
                        var ladderSide = onLadder ? null : LadderSide(n, later);
                        var side = onLadder ? over.RegionSide : ladderSide ?? AcrossSide(n, later);
                        // A held region role flips the chosen side. Otherwise, when neither a
                        // ladder nor a ladder side decided it, the side is rechecked for entry
                        // space.
                        if (held) side = Opposite(side);
                        else if (!onLadder && ladderSide == null) side = EntrySideAcross(n, later, side);
                        if (!DecisionBendPlaced(later))
                            Attempt(later, () => LadderBranch(later, side));
                    }
                    }
                }
            }
            // Shared targets are placed once, after every decision's own branches.
            PlaceSharedTargets();
            if (_tee is { } teePair)
            {
                At("R1t", teePair.outer);
                foreach (var q in ListOf(ForwardIn(teePair.outer2)))
                {
                    var side = TeeSide(teePair.outer, q.Spec.From);
                    Attempt(q, () =>
                    {
                        // Every in-edge of the tee's merge goes Across toward the side TeeSide
                        // gives, then is stitched downward.
                        Set(q, Shape.Across, side, Opposite(side), SideSign(side));
                        StitchDown(q);
                    });
                }
                Note("R1t", "decision " + teePair.outer.Value + ", merge "
                    + teePair.outer2.Value + " on its column, both branches across");
            }
            // r1c/7's last pass of this drawing floor: the incoming
            // vector brackets every otherwise-unaided incoming edge once
            // (turn-first/1, candidate/30 §3.1.1), and R1's own
            // merge-decision feeders draw on their decision's upstream
            // channel before any Down event (r1c/7 §4.3, the merge
            // precedence widening of r1c/3) — both ahead of every other
            // residual route, so no in-progress drawing can claim the
            // lane row off a bracket or a spine that never draws.
            PlaceIncomingGroups();
            // region-chain/1 (sir-15, sirl-d5/40ii; SPEC.md "Region
            // chain"): the chained middle region's whole pipeline and the
            // members' two forks, as one vector in region-entry/2 order,
            // ahead of the returning floor and every other route residual
            // — and chain mooring-order/8's terminal's own leads, fork
            // landing paths, announcement tees and deferred box.
            RegionChains();
            // This flag marks that the first pass is done. It is set before the held edges are
            // captured and the returns are drawn.
            _returnsReached = true;
            CaptureHeldAtReturns();
            // ...then R2/R3's floor: r2's returning floor, named by
            // return iteration order/1's return-sort/7 function —
            // decision-return-ownership/4's three composed sorts (decision
            // floors, then group lead-ins, then group returns) in one value,
            // the returning target's cell border above the drawn content
            // (region-return-entry/6; sirl-d4/63 case D is why the top bound
            // is the CELL, so row-band returns aim onto the same line as
            // region returns) with `cone`'s geometric fallback, one upward
            // tree column per target (no two substantive returns enter a
            // terminal's cone horizontally side by side; their leg corners
            // and entries are disjoint), the incoming floor under the tree
            // floor. r3 then has no residue here. Region-exit/1 and
            // mooring-order/8 (candidate/34-35), the lead-in half:
            // an INPUT terminal's one `merge_lead_in` turns before its every
            // tree return, at the return's own rank, so a target's input
            // trunk is the outermost of the returns onto it, extending
            // downward into the veil's channel (its returns column departs
            // above); a PIPELINE terminal's rule lives on ITS OWN floor
            // instead, the sir-50 bay below. The tree half:
            foreach (var p in RegionReturnOrder(AllSorted()
                .Where(p => p is { Return: true } && p.Tree is not { Incoming: true }).ToArray()))
            {
                // Returns go from u (lower) back up to h. Same-lane returns need a straight
                // forward column from h down to u.
                var u = p.Spec.From; var h = p.Spec.To;
                At("R4", u);
                // process-fork/2 §3.1 closes the CASE D word beside Fan-In:
                // the three-way roles are its wave, the cross-lane boxes
                // below are the Released initial-entry lane constraint, and
                // the same-lane case is a publication — skip the return and
                // let the skeleton honest-block (candidate/24).
                if (_v4 && _threeWay.Contains(h))
                    throw new Failure("ThreeWayReturnOutsideFamily", "return "
                        + p.Spec.Id.Value + " enters three-way decision " + h.Value
                        + ", whose sides hold its branches and whose Top holds its entries; a limit of r1c/1, not a claim that the request is infeasible");
                // process-fork/1 §3.4 (rollup/132): the decision's own
                // return column must stay above the three-way role edges
                // its first turns share — the reference pair's "neither
                // return turns on the right column" (sirl-d7/08 panel,
                // which neighbour drawing gave the answer-9 token). Cross-
                // tree returns keep their existing columns; only the
                // token-count word early-returns, the three-way deferral
                // stands otherwise, and by process-fork/1 the withheld
                // deferral is a limit of r1c/1, not a claim that the
                // request is infeasible. The gate is three-way-specific:
                // a binary decision's branches pass no three-way role
                // segment, so its return claims nothing here.
                if (_v4 && LaneOf(u) == LaneOf(h)
                    && SpanNodes(u, h).FirstOrDefault(m =>
                        _threeWay.Contains(m) && !m.Equals(u)) is { } crossing)
                    throw new Failure("ReturnPassesThreeWayOutOfScope", "return "
                        + p.Spec.Id.Value + " from " + u.Value + " to " + h.Value
                        + " passes the row of three-way decision " + crossing.Value
                        + "; a limit of r1c/1, not a claim that the request is infeasible");
                // Same-lane returns need every edge on the h→u column; unassigned ones are forced
                // straight Down so the return can run beside them.
                if (LaneOf(u) == LaneOf(h))
                {
                    var column = ColumnPath(h, u);
                    if (column == null && _v4)
                    {
                        // Missed targets carry processTarget/1's own
                        // debt (rollup/99): never a silent skip.
                        Attempt(p, () => ProcessTargetMissed(p));
                    }
                    else
                    {
                        // Without _v4 a missing column is a hard failure; with _v4 it was routed
                        // through ProcessTargetMissed above.
                        if (column == null)
                            throw new Failure("UnsupportedReturnShape",
                                "return " + p.Spec.Id.Value + ": no straight forward column from "
                                + h.Value + " to " + u.Value);
                        foreach (var f in column)
                            if (!f.Assigned) Set(f, Shape.Down, Side.Bottom, Side.Top, 1);
                        Attempt(p, () =>
                        {
                            var half = Add(_d, HalfStroke);
                            var protect = Max(Add(HW(u), half),
                                Add(HW(h), half),
                                Add(HW(u), _d),
                                Add(HW(h), ProtectedArrival));
                            // The return column sits clear of both boxes: the largest of their
                            // half widths plus _d and a half stroke, u plus _d, and h plus the
                            // protected arrival, rounded up, plus the corridor dip. For example,
                            // if h's half width plus ProtectedArrival is the largest, that sum,
                            // rounded up and plus the dip, is the offset.
                            ReturnColumn(p, Add(CeilInt(protect), CorridorDip));
                        });
                        // CorridorOffset repeats the clearance without the dip, so it is always
                        // the dip smaller than the column ReturnColumn was given.
                        p.CorridorOffset = CeilInt(Max(Add(HW(u), Add(_d, HalfStroke)),
                            Add(HW(h), Add(_d, HalfStroke)),
                            Add(HW(u), _d),
                            Add(HW(h), ProtectedArrival)));
                    }
                }
                else if (_v4)
                {
                    Attempt(p, () => HigherReturn(p));
                }
                else
                {
                    // Without _v4, a cross-lane return enters its target on the side facing the
                    // source's lane.
                    var into = Facing(LaneOf(h), LaneOf(u));
                    Attempt(p, () => ReachEdge(p, into, h));
                }
            }
            if (_v3) LaneTrees();
            At("R2", null);
            foreach (var p in Forward.Where(p => p.Shape == Shape.Right))
            {
                var f = p.Spec.From; var t = p.Spec.To;
                var s = Facing(LaneOf(f), LaneOf(t));
                // Across is used only for a one-out, one-in edge, unless shared exits are open,
                // and only when both facing sides are still free.
                if (SharedExits || OutCount(f) == 1 && InCount(t) == 1)
                {
                    if (Free(f, s) && Free(t, Opposite(s)))
                        Set(p, Shape.Across, s, Opposite(s), s == Side.Right ? 1 : -1);
                }
            }
            // r1c/6 (RTM-0054; sirl-d3/42 panel): a forward edge running
            // along an occupied lane straight ahead into empty space draws
            // that row as ONE straight segment — and the registry's own
            // earlier entry (decision-arrangement/1, first in the walk)
            // hands it to the decision's own fork, whose first turn on a
            // NodeOffset column beats a plain carriage's Across (the
            // LaneRunner is the reference drawing's lane 4, sirl-d3/54 —
            // "no dogleg to the middle of the lane: it is routed to the
            // column below the terminal calmly"). Only when the shared-
            // exits record is not open: shared-exit/1 ranges over the
            // same `forward and out_degree(from) = 1 and in_degree(to) = 1`
            // subject, and the two rules holding that word answer in
            // contrary orders — register-priority/5 and the sirl-d7/22
            // reference drawing take the register when it holds, and this
            // record's own single attempt otherwise (sir-32; §9 "registry
            // owns a shared-exit or shared-entry word"). The word belongs
            // to the host rule's record either way. Attempted on every
            // surviving Right edge in identity order, each settling
            // through the whole vector — the ladder's own topmost
            // through-branch then lands the case_a
            // Across(90)/Across(0)/Down(-90) joint (a two-
            // Across answer would publish Across(90)/Across(90)/
            // Up(+90), the joint family's portrait-turn property; and
            // written last without a count test, the same rule would
            // erase that joint to a straight Across that LMW-2 counts
            // among the invented overlaps).
            At("the in-lane straight rule", null);
            // The list is copied first because Set changes shapes while the loop runs. Down is
            // only used when both ends' vertical sides are free and no split column lies between
            // them.
            foreach (var p in Forward.Where(p => p.Shape == Shape.Right).ToList())
            {
                if (Free(p.Spec.From, Side.Bottom) && Free(p.Spec.To, Side.Top)
                    && !SplitColumn(p.Spec.From, p.Spec.To)) Set(p, Shape.Down,
                        Side.Bottom, Side.Top, 1);
            }
            // edge-corridor/3 (r1c/16a, sir-28; sirl-07f's reading beside
            // its own reference fixture): once the Down and straight
            // rules have run, every forward post-decision edge whose
            // in-lane turn ran out of space on its own host lane and
            // settled onto lane + 1 drops back to its host row as one
            // straight segment, exactly one row above the terminal's
            // top seat — the facing corridor the branch otherwise
            // publishes busy by routing around the terminal.
            if (_v3) ParallelEdges();
            foreach (var r3 in _req.Nodes.Select(n => n.Id))
            {
                At("R3", r3);
                // r1c/7's last pass: a region terminal takes each
                // internal-spine entry's own exit side before its trunk
                // direction rule below reads that exit's convention.
                RegionSideEntries(r3);
                // Nodes with no non-multiway forward in-edge have no join to place.
                if (ListOf(ForwardIn(r3).Where(p => !MultiwayMember(p))).Count == 0) continue;
                if (_v4 && BusJoin(r3)) continue;
                if (CombJoin(r3) || RegionFanIn(r3)) continue;
                var incoming = ListOf(ForwardIn(r3));
                // The earliest edge in Order, with ties broken by edge id, is the candidate for
                // the straight UpRight entry. Region and spine rules may swap it before it is
                // drawn.
                var latest = incoming.OrderBy(Order, IntOrder).ThenBy(p => p.Spec.Id, EdgeId.Ordinal).First();
                // own/1's limiting-factor rule (sirl-d7/11, RTM-0052;
                // SPEC.md "Region edges"): a region's spine answers for
                // its own terminal — the daisy places before the terminal's
                // ordinary turn at its own junction, and the remaining
                // cited paths enter straight.
                latest = RegionStraight(r3, latest);
                // sir-39: a regrouped chain's empty spine seat at the
                // far input's service row takes the lower member's
                // far input BEFORE the trampling parallel-dip gate
                // below reads this edge's free-space scan away from
                // it (candidate/53 §2; sirl-012).
                latest = SpineStraight(r3, latest);
                if (!latest.Assigned && !_deferred.Contains(latest.Spec.Id))
                    Attempt(latest, () => { if (_solved && Forced(latest)) Bent(latest); else TryStraight(latest); });
                // Edges with a safe deferral are left out of this join. The remaining feeders are
                // attempted in order, and any already assigned are left to Attempt.
                var feeders = ForwardIn(r3).Where(p => !SafeDeferral(p, r3)).ToList();
                if (_v2) feeders = FeederOrder(r3, feeders);
                foreach (var p in feeders)
                    // turn-first/1 (candidate/30 §3.1.1): an incoming edge
                    // that does not turn first must take Across when one
                    // is free — a NodeOffset/Up first turn is the last
                    // option.
                    // edge-entry/1 (RTM-0012): a host-lane entry turn
                    // joins the same interleave beside the backward
                    // edges — and whatever the interleave does not
                    // place keeps the ordinary branch below, for a
                    // return included (SPEC.md "Rule: entry turns
                    // (r1c/23)"; sirl-03c/20).
                    Attempt(p, () => { if (p.Return) ReachEdge(p, Facing(LaneOf(r3), LaneOf(p.Spec.From)), r3);
                        else UpRightWrap(p); });
            }
            At("the remaining edges", null);
            // Anything still unassigned is drawn as Plain. An unplaced return at this point fails,
            // because Plain never draws returns.
            foreach (var p in AllSorted().Where(p => p.Shape == Shape.Unassigned).ToList())
            {
                if (p.Return) throw new Failure("UnsupportedEdgeShape", "return "
                    + p.Spec.Id.Value + " is not placed");
                Attempt(p, () => Straight(p));
            }
            if (Placing) PlaceSinks();
            if (_rolesTwo) RoleSidesDrawn();
            // chain_terminal/3 (sir-15, sirl-d3/37's anchors; candidate/47
            // §2.1): a region terminal's pipeline entry onto one of its
            // members' own fork nodes, and a non-terminal region's entry's
            // Across/Down/Around/WrapUpDown three-way sort — both after
            // every residual placement above has resolved beside them
            // (candidate/34-35; sir-15's r1c/17 answer) — when the
            // placement announcement has not already fixed them.
            RegionArranged();
            // Arranged is set before ColumnLinks and the final check, so those read the finished
            // arrangement.
            Arranged = true;
            // own/10: the column links nothing else has answered for draw
            // under its own per-edge convention the day of this rule.
            ColumnLinks();
            Note("arrangement", string.Join("; ", AllSorted().Select(p =>
                p.Spec.Id.Value + " = " + p.Shape + InTrunkNote(p))));
            At("the forward decision branch check", null);
            // The final check covers current forward decision branches that ended up neither Across nor Down.
            // Unless branch bends are on, only Right and Up shapes, or one of the listed exempt
            // families, may remain.
            foreach (var p in _e.Values.Where(p => p is
            {
                Shape: not (Shape.Across or Shape.Down),
                Return: false, DecisionBranch: true,
            }))
            {
                // veil-hold/1's sink arrival edge (sirl-d6/65 panel):
                // the record's pin moves
                // exactly this edge's turn column off the own-
                // address cross — its shape is its geometry,
                // judged against the indicator's own sides NOT
                // against purity, and it sits beside the merge's
                // in-lane edge rather than being one.
                if (!BranchBends && p.Shape is not (Shape.Right or Shape.Up)
                    && !ForwardAround(p) && !LicensedBend(p)
                    && !SplitMember(p) && !SinkArrivalEdge(p)
                    && !MultiwayMember(p)
                    && !(Merged && p.Tree is { Incoming: true }))
                    throw new Failure("ForwardDecisionBranchNotStraight",
                        "branch " + p.Spec.Id.Value + " would be " + p.Shape);
            }
            // The bend licences used in this run are noted as edge→host@token.
            if (_used.Count > 0)
            {
                Note("bend-licence/2", string.Join("; ", _used.Select(u =>
                    u.Bent.Value + "→" + u.Licence.Decision.Value + "@" + u.Licence.Kind)));
            }
        }
    }
}
