/*
 * Turns solved node centres into a placed and checked proposal. It first gathers a bounding box
 * for every node, label claim, route segment and arrowhead, and runs the tree, loose-band ink and
 * multiway checks on the unshifted routes. It then measures the overall extent and centres it
 * along the flow axis inside the body, after gating that nodes and attached loose runs stay inside
 * the inset body. Across the flow axis the shift comes from Borders or is zero. All coordinates
 * are shifted, checked for binary32 exactness and bound into the returned envelope with ordinally
 * sorted diagnostics.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

public static partial class StructuralProducer
{
    private sealed partial class Run
    {
        private StructuralProposal Finish(Dictionary<NodeId, Dyadic> x, Dictionary<NodeId, Dyadic> y)
        {
            // Kind tags each box: 0 node, 1 label claim, 2 route segment, 3 arrowhead. This one
            // list feeds both the extent and the witness note, so an element counts toward the
            // bounds only if it is added here.
            var content = new List<(int Kind, string Id, Dyadic MinX, Dyadic MaxX, Dyadic MinY, Dyadic MaxY)>();
            // Nodes are added in ordinal id order so the content order, and with it the witness
            // strings, is deterministic. Each box is the centre plus or minus half width and half
            // height.
            foreach (var n in _req.Nodes.OrderBy(n => n.Id, NodeId.Ordinal))
                content.Add((0, n.Id.Value, Sub(x[n.Id], HW(n.Id)), Add(x[n.Id], HW(n.Id)), Sub(y[n.Id], HH(n.Id)), Add(y[n.Id], HH(n.Id))));

            var claims = new Dictionary<EdgeId, (Dyadic, Dyadic, Dyadic, Dyadic, int, Dyadic)>();
            foreach (var plan in AllSorted())
                if (Label(plan, y) is { } t)
                {
                    // Label's first two items resolve against x and the next two against y, giving
                    // min x, max x, min y and max y. The last two items pass through unchanged. A
                    // later plan with the same edge id replaces the earlier claim.
                    var claim = (Value(t.Item1, x), Value(t.Item2, x), Value(t.Item3, y), Value(t.Item4, y), t.Item5, t.Item6);
                    claims[plan.Spec.Id] = claim;
                    content.Add((1, plan.Spec.Id.Value, claim.Item1, claim.Item2, claim.Item3, claim.Item4));
                }

            var routes = new Dictionary<EdgeId, List<(Dyadic, Dyadic)>>();
            foreach (var plan in AllSorted())
            {
                var pts = Points(plan).Select(p => (Value(p.Item1, x), Value(p.Item2, y))).ToList();
                routes[plan.Spec.Id] = pts;
                // Each pair of consecutive route points gives one box, widened by HalfStroke on
                // every side and named edge id, "#", then the segment index.
                for (var s = 0; s + 1 < pts.Count; s++)
                    content.Add((2, plan.Spec.Id.Value + "#" + Inv.S(s),
                        Sub(Min(pts[s].Item1, pts[s + 1].Item1), HalfStroke), Add(Max(pts[s].Item1, pts[s + 1].Item1), HalfStroke),
                        Sub(Min(pts[s].Item2, pts[s + 1].Item2), HalfStroke), Add(Max(pts[s].Item2, pts[s + 1].Item2), HalfStroke)));
                // The arrowhead sits at the last point and follows the final segment, so every
                // route needs at least two points. For lo (0,5), hi (10,5), ArrowLength 3 and
                // ArrowHalfBase 1: along is true, dir is 1 and inner is 7, so the box is x 7 to
                // 10, y 4 to 6.
                var (lo, hi) = (pts[^2], pts[^1]);
                var along = hi.Item2 == lo.Item2;
                var dir = along ? (hi.Item1 > lo.Item1 ? 1 : -1) : (hi.Item2 > lo.Item2 ? 1 : -1);
                var inner = along ? Sub(hi.Item1, dir > 0 ? ArrowLength : -ArrowLength) : hi.Item1;
                var innerY = along ? hi.Item2 : Sub(hi.Item2, dir > 0 ? ArrowLength : -ArrowLength);
                content.Add((3, plan.Spec.Id.Value,
                    along ? Min(hi.Item1, inner) : Sub(hi.Item1, ArrowHalfBase), along ? Max(hi.Item1, inner) : Add(hi.Item1, ArrowHalfBase),
                    along ? Sub(hi.Item2, ArrowHalfBase) : Min(hi.Item2, innerY), along ? Add(hi.Item2, ArrowHalfBase) : Max(hi.Item2, innerY)));
            }

            // These checks see the routes and claims before any translation.
            if (_treeRole is not null) CheckTrees(routes, claims);
            LooseTwoProducer.InkGate(_a.Sizes.LooseTwo, routes, _half, x, y, _d, _b);
            if (_multiwayParts is not null) CheckMultiway(routes);

            var minX = content.Select(c => c.MinX).Aggregate(Min);
            var maxX = content.Select(c => c.MaxX).Aggregate((p, q) => Max(p, q));
            var minY = content.Select(c => c.MinY).Aggregate(Min);
            var maxY = content.Select(c => c.MaxY).Aggregate((p, q) => Max(p, q));

            var loose = _a.Loose;
            // Attached loose runs widen only the flow extent. Each run's low and high offsets are
            // added to its node's y.
            var extents = loose is null ? LooseTwoProducer.AttachedExtents(_a.Sizes.LooseTwo, _d, _b) : loose.AttachedExtents(_d);
            if (extents is { } attached)
                foreach (var (node, low, high, _) in attached)
                {
                    _b.Step();
                    minY = Min(minY, Add(y[node], low));
                    maxY = Max(maxY, Add(y[node], high));
                }

            string Witness(Func<(int Kind, string Id, Dyadic MinX, Dyadic MaxX, Dyadic MinY, Dyadic MaxY), bool> pick) =>
                string.Join(", ", content.Where(pick).Select(c => c.Id));
            // For each of the four extremes, lists the ids of every box that reaches it.
            Note("witnesses", "x low " + Witness(c => c.MinX == minX) + "; x high " + Witness(c => c.MaxX == maxX) + "; y low " + Witness(c => c.MinY == minY) + "; y high " + Witness(c => c.MaxY == maxY));

            // _flowEnd decides which end of the inner area gives up _thickness.
            var bodyMin = _flowEnd ? _inner.MinY : Add(_inner.MinY, _thickness);
            var bodyMax = _flowEnd ? Sub(_inner.MaxY, _thickness) : _inner.MaxY;
            var span = Sub(maxY, minY);
            // Centres the content in the body. With body 0 to 100 and content 10 to 50, span is 40
            // and ty = 0 + (100 - 40) / 2 - 10 = 20, so the content moves to 30 to 70.
            var ty = Sub(Add(bodyMin, Half(Sub(Sub(bodyMax, bodyMin), span))), minY);
            foreach (var n in _req.Nodes)
            {
                var top = Add(Sub(y[n.Id], HH(n.Id)), ty);
                var bottom = Add(Add(y[n.Id], HH(n.Id)), ty);
                // After the shift, each node must stay HeaderInset clear of both body ends. The
                // span test sits inside this loop, so it fires only when there is at least one
                // node, and the report names the first offending node in request order.
                if (top < Add(bodyMin, HeaderInset) || bottom > Sub(bodyMax, HeaderInset) || span > Sub(bodyMax, bodyMin))
                    throw new Failure("FlowSpanGate", "flow span " + span + " in the body " + bodyMin + " to " + bodyMax + "; node " + n.Id.Value + " at " + top + " to " + bottom);
            }
            if (extents is { } runs)
                foreach (var (node, low, high, run) in runs)
                {
                    _b.Step();
                    var top = Add(Add(y[node], low), ty);
                    var bottom = Add(Add(y[node], high), ty);
                    if (top < Add(bodyMin, HeaderInset) || bottom > Sub(bodyMax, HeaderInset))
                        throw new Failure("FlowSpanGate", "flow span " + span + " in the body " + bodyMin + " to " + bodyMax + "; the loose run " + string.Join(", ", run.Select(m => m.Value)) + " attached to " + node.Value + " at " + top + " to " + bottom);
                }

            var looseTwo = _a.Sizes.LooseTwo;
            if (looseTwo is not null) Note("loose-bands/2", LooseTwoProducer.Describe(looseTwo, _b));

            var crossSpan = Sub(maxX, minX);
            var crossMin = _inner.MinX;
            var crossMax = _inner.MaxX;
            var centred = Sub(Add(crossMin, Half(Sub(Sub(crossMax, crossMin), crossSpan))), minX);
            Dyadic tx;
            Dyadic[] borders;
            bool clamped;
            // Borders turns the centred shift into tx, the border positions and a clamped flag.
            // When both _v4 and _laned hold, the shift is zero and the borders are used as they
            // stand.
            if (!_v4 || !_laned) (tx, borders, clamped) = Borders(x, y, centred);
            else (tx, borders, clamped) = (Zero, _4.Borders, false);

            Note("translation", "flow " + ty.ToFractionString() + ", cross " + tx.ToFractionString() + (clamped ? " (clamped from " + centred.ToFractionString() + ")" : " (centred)"));
            // Each figure is the gap after the content minus the gap before it, and 0 means
            // centred. In the example above it is (100 - 70) - (30 - 0) = 0.
            Note("imbalance", "flow " + Sub(Sub(bodyMax, Add(maxY, ty)), Sub(Add(minY, ty), bodyMin)).ToFractionString() + ", cross " + Sub(Sub(crossMax, Add(maxX, tx)), Sub(Add(minX, tx), crossMin)).ToFractionString());
            Note("borders", string.Join(", ", borders.Select(q => q.ToFractionString())));

            var xs = x.ToDictionary(kv => kv.Key, kv => Add(kv.Value, tx));
            var ys = y.ToDictionary(kv => kv.Key, kv => Add(kv.Value, ty));
            var placed = routes.ToDictionary(kv => kv.Key, kv => kv.Value.Select(p => (Add(p.Item1, tx), Add(p.Item2, ty))).ToList());
            var placedClaims = claims.ToDictionary(kv => kv.Key, kv => (Add(kv.Value.Item1, tx), Add(kv.Value.Item2, tx), Add(kv.Value.Item3, ty), Add(kv.Value.Item4, ty), kv.Value.Item5, kv.Value.Item6));

            // Every shifted node centre, border and route point must be exactly representable as a
            // 32-bit float, or the run fails.
            foreach (var v in xs.Values.Concat(ys.Values).Concat(borders).Concat(placed.Values.SelectMany(r => r.SelectMany(q => new[] { q.Item1, q.Item2 }))))
                if (!IsBinary32(v))
                    throw new Failure("NonRepresentableOutput", v + " is not binary32-exact");

            if (_multiwayParts is not null) MultiwayOrigins(placedClaims);
            ReturnInkDiagnostic(placed, placedClaims, borders);
            // The envelope is built from the shifted values. Captured is set only when Capture is
            // on.
            var envelope = Bind(xs, ys, placed, placedClaims, borders);
            if (Capture) Captured = CapturedBand(xs, ys, placed, placedClaims, envelope);
            return new StructuralProposal
            {
                Slot = _slot,
                Envelope = envelope,
                Diagnostics = _diag.ToImmutableSortedDictionary(System.StringComparer.Ordinal),
                TranslationClamped = clamped
            };
        }
    }
}
