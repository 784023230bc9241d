using System.Collections.Immutable;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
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
        private bool JoinReturn(EdgePlan p, Shape shape, Side side)
        {
            var s = p.Spec.From; var t = p.Spec.To;
            // The return joins only when its source side is free and a forward edge already ends
            // at the target on that same side and can be joined there.
            if (!((JoinAllowed(t) || JoinAnyNode(t)) && Free(s, side)
                && _ends.TryGetValue((t, side), out var q) && ForwardJoinable(_e[q], side))) return false;
            // The sign is positive on the right side and negative on the left, and the same side
            // is used at both source and target.
            SetShared(p, shape, side, side, side == Side.Right ? 1 : -1, join: true);
            Note("return-join/1 " + p.Spec.Id.Value, "into " + t.Value + "'s " + side + " with " + q.Value + " as one bus");
            return true;
        }

        /// <summary>The held return: leaving its source below, it joins the bus already at its target's side
        /// opposite {toward}, else at {toward}, as one route.</summary>
        private bool JoinHeldReturn(EdgePlan p, Side toward)
        {
            var s = p.Spec.From; var t = p.Spec.To;
            if (!JoinAllowed(t) && !JoinAnyNode(t)) return false;
            if (!Free(s, Side.Bottom)) return false;
            // The side opposite toward is tried first, so it wins whenever both sides hold a
            // joinable return.
            foreach (var side in new[] { Opposite(toward), toward })
            {
                _b.Step();
                if (!_ends.TryGetValue((t, side), out var q) || !ReturnJoinable(_e[q], side)) continue;
                // The pair is recorded only once a join succeeds, so a failed search leaves
                // nothing recorded.
                _asked.Add((t, p.Spec.Id));
                // Here the sign is positive on the left, the reverse of JoinReturn's forward join.
                SetShared(p, Shape.DownSide, Side.Bottom, side, side == Side.Left ? 1 : -1, join: true);
                Note("return-join/1 " + p.Spec.Id.Value, "into " + t.Value + "'s " + side + " with return " + q.Value + " as one bus");
                return true;
            }
            return false;
        }

        /// <summary>The need of a return in a joined tree: at least each other down-side member's offset
        /// beyond it on the same track, plus the junction spacing.</summary>
        private Dyadic JoinedCorridorNeed(EdgePlan q, Dyadic need, Dictionary<NodeId, Dyadic> off, Dictionary<NodeId, int> columns)
        {
            // Only returns inside a joined tree gain extra need; every other plan keeps the need
            // passed in.
            if (!q.Return || q.Tree is not { Join: true } k) return need;
            var s = q.Spec.From; var c = TrackOf(s, columns);
            foreach (var o in k.Members)
            {
                _b.Step();
                // The return itself, members of other shapes, and members on another track add
                // nothing.
                if (ReferenceEquals(o, q) || o.Shape != Shape.DownSide || TrackOf(o.Spec.From, columns) != c) continue;
                // The distance is measured on the return's own side: outward for a positive sign,
                // inward for a negative one.
                var far = q.Sign > 0 ? Sub(off[o.Spec.From], off[s]) : Sub(off[s], off[o.Spec.From]);
                need = Max(need, Add(far, JunctionSpacing));
            }
            return need;
        }
        public int SharedStretchCount()
        {
            var c = _multiway; if (c is null || _sharedDecisions.IsEmpty) return 0;
            var total = 0;
            foreach (var d in c.Decisions)
                if (_sharedDecisions.Contains(d.Decision))
                    foreach (var w in d.Trees) total += w.Low.Length + w.High.Length + (w.Through is null ? 0 : 1) - 1;
            return total;
        }
        public int OffsetSpineCount()
        {
            if (!SharedStretches || _multiway is not { } c) return 0;
            var n = 0;
            foreach (var d in c.Decisions)
                foreach (var w in d.Trees)
                    if (w.Site == 0 && w.Low.Length != w.High.Length) n++;
            return n;
        }

        /// <summary>The continuing spine: when every forward entry into {v} comes, in v's lane, from the
        /// targets of one straight multiway structure with a through member, the entry from the through
        /// member's target takes the straight place instead of {latest} — but only where that entry reaches
        /// within one step and {latest} does not.</summary>
        private EdgePlan SpineStraight(NodeId v, EdgePlan latest)
        {
            if (!SharedStretches || !_v4 || _multiwayRole is not { } role) return latest;
            Dictionary<NodeId, MultiwayStructure>? straightOf = null;
            foreach (var (c, m) in role.Values)
            {
                _b.Step();
                // Only straight structures count here: no direct member, site zero, and a through
                // member present.
                if (c.Direct is not null || c.Site != 0 || c.Through is null) continue;
                (straightOf ??= InputSized.Map<NodeId, MultiwayStructure>(_b, role.Count, "shared.spine.rows"))[m.Target] = c;
            }
            if (straightOf is null) return latest;
            MultiwayStructure? at = null;
            EdgePlan? continuation = null;
            foreach (var q in ForwardIn(v))
            {
                _b.Step();
                // Any entry from outside one straight structure, from another lane, or from a
                // second structure leaves the latest entry in place.
                if (!straightOf.TryGetValue(q.Spec.From, out var c) || LaneOf(q.Spec.From) != LaneOf(v) || (at is not null && !ReferenceEquals(at, c))) return latest;
                at = c;
                if (c.Through!.Target.Equals(q.Spec.From)) continuation = q;
            }
            // An entry that is already assigned or deferred, or is already the latest, is not
            // switched in.
            if (continuation is null || ReferenceEquals(continuation, latest) || continuation.Assigned || _deferred.Contains(continuation.Spec.Id)) return latest;
            var (column, step) = Columns();
            int Reach(EdgePlan p)
            {
                var reach = 0;
                foreach (var q in ForwardIn(v))
                {
                    _b.Step();
                    // Entries from different columns give a reach of RegionArrangement, which the
                    // check below compares against one.
                    if (column[q.Spec.From] != column[p.Spec.From]) return RegionArrangement;
                    reach = Math.Max(reach, Math.Abs(step[q.Spec.From] - step[p.Spec.From]));
                }
                return reach;
            }
            // The continuation takes over only when the latest entry reaches more than one step
            // and the continuation reaches within one.
            if (Reach(latest) <= 1 || Reach(continuation) > 1) return latest;
            Note("shared-stretch/1 " + v.Value, "entry " + continuation.Spec.Id.Value + " from the through member's target of "
                + at!.Name + " takes the straight place: a straight spine");
            return continuation;
        }

        public int SidewaysTailCount() => _tailsTurned;

        /// <summary>The tail turn: the trailing straight chain of the forward drawing, two nodes or more,
        /// turns across toward the slot's side, each link of the chain one across shape. Off, inside a fold
        /// band, or without such a chain, the build fails.</summary>
        private void TurnTail()
        {
            if (!SidewaysTail || !_v4)
                throw new Failure("SidewaysTailOff", "sideways-tail/1 is off for this build");
            if (View is not null) throw new Failure("SidewaysTailOutOfScope", "sideways-tail/1 turns no tail inside a fold band");
            var tail = TailOf(_req, _b);
            if (tail.IsEmpty) throw new Failure("SidewaysTailOutOfScope", "the request has no straight chain of two or more nodes at the end of its flow");
            // A tail value of one turns the chain right; any other value turns it left.
            var right = _slot.Tail == 1;
            var (from, to) = right ? (Side.Right, Side.Left) : (Side.Left, Side.Right);
            for (var i = 0; i + 1 < tail.Length; i++)
            {
                _b.Step();
                // Every node of the chain except the last has exactly one forward out edge; Single
                // throws otherwise.
                var p = ForwardOut(tail[i]).Single();
                Attempt(p, () => Set(p, Shape.Across, from, to, right ? 1 : -1));
            }
            // At most one tail is turned per build, so the count is zero or one.
            _tailsTurned = 1;
            Note("sideways-tail/1", "tail " + string.Join(", ", tail.Select(n => n.Value)) + " across toward plan " + (right ? "Right" : "Left"));
        }

        private bool JoinAnyNode(NodeId n) => _slot.JoinAny && ReturnJoin && _v4 && Entries(n) >= 2;
        private bool AnySourceReturnLabel => _slot.JoinAny && ReturnJoin && _v4;
        /// <summary>forward-around/1: the forward request edge the arrangement's around-slot names, read
        /// once — the slot's place in the request's around candidates; null when the slot is zero, the
        /// feature is off, inside a fold band, on an unlaned drawing, or beyond the candidates.</summary>
        private EdgeId? AroundSlotEdge()
        {
            // The slot is read only once; later calls return the cached edge, null included.
            if (_aroundRead) return _aroundEdge;
            _aroundRead = true;
            if (_slot.Around == 0 || !ForwardAroundOn || !_v4 || View is not null || !_laned) return null;
            var candidates = AroundCandidates(_req, _b);
            // The around slot counts from one, so slot 1 names the first candidate.
            _aroundEdge = _slot.Around <= candidates.Length ? candidates[_slot.Around - 1] : null;
            return _aroundEdge;
        }
        private bool ForwardAround(EdgePlan p) => !p.Return && p.Shape == Shape.AroundBack;
        private List<EdgeId>? AroundRecord()
        {
            List<EdgeId>? around = null;
            foreach (var p in _e.Values)
                if (ForwardAround(p)) (around ??= new()).Add(p.Spec.Id);
            return around;
        }
        private void RouteAround()
        {
            if (!ForwardAroundOn || !_v4)
                throw new Failure("ForwardAroundOff", "forward-around/1 is off for this build");
            if (View is not null || !_laned)
                throw new Failure("ForwardAroundOutOfScope", "forward-around/1 routes a forward edge around a laned drawing only, never inside a fold band");
            var edge = AroundSlotEdge();
            if (edge is null) throw new Failure("ArrangementOutOfRange", "around " + Inv.S(_slot.Around) + " beyond the request's cross-lane forward edges");
            // When the target's lane is higher the route leaves from the left and enters on the
            // right; otherwise the sides are swapped.
            var p = _e[edge]; var higher = LaneOf(p.Spec.To) > LaneOf(p.Spec.From);
            Attempt(p, () => Set(p, Shape.AroundBack,
                higher ? Side.Left : Side.Right, higher ? Side.Right : Side.Left, higher ? 1 : -1));
            Note("forward-around/1", "edge " + p.Spec.Id.Value + " around the drawing, out of "
                + p.Spec.From.Value + "'s " + (higher ? "Left" : "Right") + " into " + p.Spec.To.Value + "'s "
                + (higher ? "Right" : "Left"));
        }
        // A labelled return out of a process node, outside a fold band, on an around-side or outer-corridor
        // route that the return-label authority serves.
        private bool ProcessCorridorLabel(EdgePlan p) =>
            View is null && p.Return && p.Spec.HasLabel && !IsDecision(p.Spec.From)
            && p.Shape is Shape.AroundSide or Shape.OuterCorridorTop or Shape.OuterCorridorBottom
            && ReturnLabelAuthority.ServesProcess(_ctx, p.Spec.Id);
        private Dyadic CorridorLabelRow(EdgePlan p) => Add(Add(Add(HH(p.Spec.From), _d), _label[p.Spec.Id].Y),
            (ProcessCorridorLabel(p) && p.Shape != Shape.OuterCorridorTop ? ArrowClear : Add(LabelInk, HalfStroke)));
        /// <summary>The clearance a corridor return's label needs across its track: the farthest reach,
        /// relative to the return's source on its side, of every node, other label and corridor segment
        /// whose rows meet the label's span below the source, plus that item's clearance and half the
        /// label's width.</summary>
        private Dyadic CorridorLabelClearance(
            EdgePlan q, int track, int sg, Dictionary<NodeId, int> columns,
            Dictionary<NodeId, Dyadic> y, Dictionary<NodeId, Dyadic> off,
            List<(EdgeId Id, NodeId Track, Dyadic Length, Dyadic Width, Dyadic SX, Dyadic SY)> labels,
            List<(EdgePlan P, int Column, int Step, Dyadic A, Dyadic B, Dyadic High)> placed)
        {
            var s = q.Spec.From;
            var (wq, hq) = _label[q.Spec.Id];
            var halfWq = Half(wq);
            // The label's span runs from one node half-height plus gap below the source's row,
            // down through the label's height.
            var high = Sub(y[s], Add(HH(s), _d));
            var low = Sub(high, hq);
            // Rel flips sign on the negative side so that a larger value always lies farther out
            // from the source.
            Dyadic Rel(NodeId n, Dyadic offset) => sg > 0
                ? Add(Sub(off[n], off[s]), offset) : -Add(Sub(off[n], off[s]), offset);
            // Near is strict at both ends, so touching the label's span is not a meeting.
            bool Near(Dyadic aF, Dyadic aT, Dyadic clear) => Sub(aF, clear) < high && Add(aT, clear) > low;
            bool Placed(EdgePlan c) { foreach (var e in placed) if (ReferenceEquals(e.P, c)) return true; return false; }
            Dyadic need = Zero;
            // Nodes are visited in ordinal order so that the same request always gives the same
            // result.
            foreach (var n in _req.Nodes.Select(n => n.Id).OrderBy(n => n, NodeId.Ordinal))
            {
                _b.Step();
                if (TrackOf(n, columns) != track || !Near(Sub(y[n], HH(n)), Add(y[n], HH(n)), _d)) continue;
                need = Max(need, Add(Add(Add(Rel(n, Zero), HW(n)), _d), halfWq));
            }
            foreach (var (otherId, lt, ol, ow, sx, sy) in labels)
            {
                _b.Step();
                if (otherId.Equals(q.Spec.Id) || TrackOf(lt, columns) != track || !Near(sx, sy, LabelInk)) continue;
                need = Max(need, Add(Add(Max(Rel(lt, ol), Rel(lt, ow)), LabelInk), halfWq));
            }
            foreach (var c in AllSorted())
            {
                _b.Step();
                if (ReferenceEquals(c, q) || c.Shape is Shape.UnderBack or Shape.Pending) continue;
                // Corridor and side-back returns count only once they are placed, so unplaced
                // routes do not push the label.
                if ((InLaneCorridor(c.Shape) || c.Shape == Shape.SideBack) && !Placed(c)) continue;
                var pts = Points(c);
                for (var k = 0; k + 1 < pts.Count; k++)
                {
                    _b.Step();
                    var (a, da) = pts[k];
                    var (b, db) = pts[k + 1];
                    var na = a.Node; var nb = b.Node;
                    // A segment counts only when both of its ends sit on nodes on this track.
                    if (na is null || nb is null || TrackOf(na, columns) != track || TrackOf(nb, columns) != track) continue;
                    // The segment into the arrowhead takes arrow clearance, and every other
                    // segment takes bend clearance.
                    var clear = k + 2 == pts.Count ? ArrowClear : BendClear;
                    var ra = Value(da, y); var rb = Value(db, y);
                    var lo = Min(ra, rb); var hi = Max(ra, rb);
                    if (!Near(lo, hi, clear)) continue;
                    need = Max(need, Add(Add(Max(Rel(na, a.Offset), Rel(nb, b.Offset)), clear), halfWq));
                }
            }
            return need;
        }
        /// <summary>Whether node {n}, at {rel} across from the source of {q}, meets the source-run label of
        /// {q}: the label beside the source's flank, a gap out, spanning its width across and its height
        /// about the source's row. Touching does not count.</summary>
        private bool SourceRunLabelBlocked(EdgePlan q, NodeId n, Dictionary<NodeId, Dyadic> y, Dyadic rel)
        {
            var s = q.Spec.From;
            var (wq, hq) = _label[q.Spec.Id];
            var halfHq = Half(hq);
            var p = Add(HW(s), _d);
            var right = Add(p, wq);
            // The label is taken to be centred on the source's row, and the node is padded by the
            // gap on both rows and sides.
            var tq = Sub(Sub(y[n], HH(n)), _d) < Add(y[s], halfHq) && Add(Add(y[n], HH(n)), _d) > Sub(y[s], halfHq);
            var tc = Sub(Sub(rel, HW(n)), _d) < right && Add(Add(rel, HW(n)), _d) > p;
            return tq && tc;
        }

        /// <summary>The cross-lane-link-too-short outcome when a conflict's walk, lane track and lane centre
        /// rules aside, is exactly one link gap; otherwise null.</summary>
        private static string? CentredLinkShort(Conflict<string, string> c)
        {
            var shortedThrough = false;
            foreach (var t in c.Walk)
            {
                var rule = t.Provenance.Rule;
                if (string.Equals(rule, "LaneTrack", StringComparison.Ordinal) || string.Equals(rule, "LaneCentre", StringComparison.Ordinal)) continue;
                // Any rule other than lane track, lane centre, or a single link gap, or a second
                // link gap, means the conflict is not a short link.
                if (shortedThrough || !string.Equals(rule, "LinkGap", StringComparison.Ordinal)) return null;
                shortedThrough = true;
            }
            return shortedThrough ? CrossLaneLinkTooShort : null;
        }
        public IReadOnlyList<OrderingEntry>? Honour { get; init; }
        internal bool OrderingShaped { get; private set; }
        internal ImmutableArray<int> OrderingTakenTurns =>
            _orderingTaken is { Count: > 0 } t
                ? [.. t.Select(e => e.Turn)] : [];
        private List<OrderingEntry> OrderingOpen()
        {
            var open = new List<OrderingEntry>();
            // Inside a fold band, or with no entries, nothing is open and the baseline rows stand.
            if (Honour is not { Count: > 0 } entries || View is not null) return open;
            var nodes = new HashSet<NodeId>(NodeId.Ordinal);
            foreach (var n in _req.Nodes) nodes.Add(n.Id);
            // Only entries without a reason, of kind Along or Same, whose target and anchor are
            // both request nodes stay open; the rest are ignored.
            foreach (var e in entries)
                if (e.Reason is null && e.Kind is OrderingKind.AlongFlowOrder or OrderingKind.SameLevel
                    && nodes.Contains(e.Target) && nodes.Contains(e.Anchor))
                    open.Add(e);
            // Priority order decides which of two clashing entries survives the greedy pass in
            // OrderedRowMap.
            open.Sort(OrderingPriority.Instance);
            return open;
        }
        private static (NodeId Bottom, NodeId High) Along(OrderingEntry e)
            => e.Sense > 0 ? (e.Anchor, e.Target) : (e.Target, e.Anchor);
        private static bool RowHolds(Dictionary<NodeId, int> rows, OrderingEntry e)
            => e.Kind == OrderingKind.SameLevel ? rows[e.Target] == rows[e.Anchor] : (rows[Along(e).High] > rows[Along(e).Bottom]);
        private static string Turns(List<OrderingEntry> entries, string separator)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var e in entries) sb.Append(sb.Length == 0 ? "" : separator).Append(Inv.S(e.Turn));
            return sb.ToString();
        }
        private Dictionary<NodeId, int> OrderedRowMap()
        {
            var baseline = RowMap(null, null);
            var open = OrderingOpen();
            var all = true;
            foreach (var e in open) all &= RowHolds(baseline, e);
            // When the baseline rows already meet every open entry, nothing is taken,
            // OrderingShaped stays false and no ordering note is written.
            if (all) return baseline;
            // Greedy over the open entries in priority order: an entry whose row map fails with
            // GridRowConflict is dropped into the conflicts; any other failure propagates.
            var taken = new List<OrderingEntry>(open.Count);
            // Each entry is tried on top of those already taken, so an entry that conflicts only
            // with a higher-priority entry is the one dropped. The row map is rebuilt once per
            // open entry, and any failure other than GridRowConflict leaves the taken list half
            // built.
            foreach (var e in open) { taken.Add(e); try { RowMap(null, taken); } catch (Failure f) when (f.Outcome == "GridRowConflict") { taken.RemoveAt(taken.Count - 1); (_orderingConflicts ??= []).Add(e); } }
            _orderingTaken = taken;
            // With no entry taken the baseline is reused rather than rebuilt; otherwise the rows
            // come from one final build with every taken entry.
            var honoured = taken.Count == 0 ? baseline : RowMap(null, taken);
            // OrderingShaped turns true only when some node's row differs from the baseline, so
            // entries that were taken but changed nothing leave it false.
            foreach (var (node, row) in honoured) if (baseline[node] != row) OrderingShaped = true;
            Note(OrderingRowsNote, "row map with " + (taken.Count == 0 ? "no entry" : "turn(s) " + Turns(taken, ", "))
                + (_orderingConflicts is { } gone ? "; conflictsWithOrdering turn(s) " + Turns(gone, ", ") : "")
                + (OrderingShaped ? "; the rows changed" : "; the rows as without entries"));
            if (_orderingConflicts is { } g) Note(OrderingConflictsNote, Turns(g, ","));
            return honoured;
        }
    }
}
