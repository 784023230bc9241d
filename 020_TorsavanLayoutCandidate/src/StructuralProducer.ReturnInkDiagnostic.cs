/*
 * Packages a solved layout into a band record, checks that return edges keep their stroke and
 * label ink inside lane borders, and derives lane borders through a joint solve.
 * ReturnInkDiagnostic takes a border array indexed by lane, where lane n spans borders[n] to
 * borders[n + 1]. Both checks record a note and throw Failure when they fail.
 */
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

public static partial class StructuralProducer
{
    private sealed partial class Run
    {
        private BandLayout CapturedBand(Dictionary<NodeId, Dyadic> X, Dictionary<NodeId, Dyadic> Y,
            Dictionary<EdgeId, List<(Dyadic X, Dyadic Y)>> absRoutes, Dictionary<EdgeId, (Dyadic Ax, Dyadic Ay, Dyadic Lx, Dyadic Ly, int Offset, Dyadic L)> absLabels, ProposalEnvelope envelope) =>
            new(
                _e.Values.ToDictionary(p => p.Spec.Id, p => (p.From, p.To)),
                X.ToDictionary(kv => kv.Key, kv => (kv.Value, Y[kv.Key])),
                absRoutes,
                absLabels,
                [.. envelope.Candidate.Trees.Select(t =>
                {
                    // A tree whose place maps to no plan side makes the whole capture fail instead
                    // of producing a partial band.
                    if (!PlaceMap.ToPlan(_map, t.Place).TryGetValue(out Side plan)) throw new Failure("TreeShapeNotSupported", $"tree {t.Id} has no plan place");
                    return (t.Join, t.Node, plan, t.Members);
                })],
                _used.Count > 0,
                envelope.Candidate.PairChoices.IsEmpty ? null : envelope.Candidate.PairChoices[0],
                [.. envelope.Candidate.Trees.Where(t => t.Bus).Select(t => t.Node)]);

        private void ReturnInkDiagnostic(Dictionary<EdgeId, List<(Dyadic X, Dyadic Y)>> routes, Dictionary<EdgeId, (Dyadic Ax, Dyadic Ay, Dyadic Lx, Dyadic Ly, int Offset, Dyadic L)> labels, Dyadic[] borders)
        {
            if (!_laned) return;
            var bad = new List<string>();
            foreach (var p in _e.Values.Where(p => p.Return))
            {
                int lane = LaneOf(p.Spec.From); var route = routes[p.Spec.Id];
                // A route has route.Count - 1 segments, and BackSide and SideBack also skip their
                // last one, so a five-point SideBack route checks k = 0 to 2.
                for (int k = 0, n = route.Count - 1 - (p.Shape is Shape.BackSide or Shape.SideBack ? 1 : 0); k < n; k++)
                {
                    int aroundMid = p.Shape == Shape.AroundBack ? 2 : 1;
                    // The crossing segment (k = 1 for UnderBack, k = 2 for AroundBack) spans lanes
                    // and is skipped; segments after it are checked against the target node's
                    // lane.
                    if (p.Shape is Shape.UnderBack or Shape.AroundBack && k == aroundMid) continue;
                    int owner = p.Shape is Shape.UnderBack or Shape.AroundBack && k > aroundMid ? LaneOf(p.Spec.To) : lane;
                    var lo = Sub(Min(route[k].X, route[k + 1].X), HalfStroke); var hi = Add(Max(route[k].X, route[k + 1].X), HalfStroke);
                    // The segment's x span is widened by HalfStroke, then by LabelInk on each
                    // side, and must stay between the owner lane's two borders.
                    if (Sub(lo, LabelInk) < borders[owner] || Add(hi, LabelInk) > borders[owner + 1])
                        bad.Add($"{p.Spec.Id.Value}#{Inv.S(k)}");
                }
            }
            // The note is written before the throw, so the offending segment list is recorded even
            // when the check fails.
            Note("ReturnInkOutsideLane", bad.Count == 0 ? "false" : "true: " + string.Join(",", bad));
            if (bad.Count > 0) throw new Failure("ReturnInkOutsideLane", string.Join(",", bad));
        }

        private (Dyadic T, Dyadic[] Borders, bool Clamped) Borders(Dictionary<NodeId, Dyadic> x, Dictionary<NodeId, Dyadic> y, Dyadic tCentred)
        {
            // Ordering by lane, kind order, then ordinal id gives the solver the same item
            // sequence on every run.
            var items = _items.Where(it => it.BorderTerm).OrderBy(it => it.Lane, IntOrder).ThenBy(it => it.KindOrder, IntOrder).ThenBy(it => it.Id, StringComparer.Ordinal)
                .Select(it => new BorderItem((uint)it.Lane, it.Id, Value(it.XLow, x), Value(it.XHigh, x), it.Inset)).ToList();
            var sol = JointBorders(_inner.MinX, _inner.MaxX, _headerMin, items, tCentred, _b);
            if (sol.Outcome is { } failOutcome) throw new Failure(failOutcome, sol.Detail);
            Note("translation interval", sol.Low.ToFractionString() + " to " + sol.High.ToFractionString());
            return (sol.Translation, sol.Values.AsSpan().ToArray(), sol.ClampFired);
        }
    }
}
