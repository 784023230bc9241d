/*
 * Lists the crossing events between plan routes. Events takes each unordered pair of routes once
 * and Between tests every segment of one against every segment of the other. A perpendicular
 * meeting becomes Interior, Bend or Touch depending on whether the point is a vertex of either
 * route and where that route's neighbouring points lie. Collinear segments sharing a stretch of
 * positive length give one Overlap.
 */
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Scoring;

/// <summary>The crossings feature's event state space.</summary>
public enum EventKind { Interior, Bend, Touch, Overlap }

/// <summary>One crossing event on the unit diagram (plain record; Plan-frame dyadic coordinates).</summary>
public sealed record CrossingEvent(EdgeId EdgeA, EdgeId EdgeB, EventKind Kind, Dyadic X, Dyadic Y);

/// <summary>
/// Exhaustive event enumeration over the plan's edge paths (all orthogonal segment pairs; collinear
/// overlaps by interval arithmetic).
/// </summary>
internal static class Crossings
{
    public static List<CrossingEvent> Events(IReadOnlyList<PlanRoute> routesByOrdinalId)
    {
        var events = new List<CrossingEvent>();
        for (int i = 0; i < routesByOrdinalId.Count; i++)
        for (int j = i + 1; j < routesByOrdinalId.Count; j++)
            events.AddRange(Between(routesByOrdinalId[i], routesByOrdinalId[j]));
        return events;
    }

    private static IEnumerable<CrossingEvent> Between(PlanRoute e, PlanRoute f)
    {
        var P = e.Points; var Q = f.Points;
        // Ordering by kind, then X, then Y collapses repeats: a meeting at a shared vertex is
        // found once for each segment touching it but is kept once.
        var seen = new SortedSet<(EventKind Kind, Dyadic X, Dyadic Y)>(Comparer<(EventKind, Dyadic, Dyadic)>.Create((a, b) =>
        {
            int c = a.Item1.CompareTo(b.Item1); if (c != 0) return c;
            c = a.Item2.CompareTo(b.Item2); return c != 0 ? c : a.Item3.CompareTo(b.Item3);
        }));
        for (int i = 0; i + 1 < P.Count; i++)
        for (int k = 0; k + 1 < Q.Count; k++)
        {
            var p0 = P[i]; var p1 = P[i + 1]; var q0 = Q[k]; var q1 = Q[k + 1];
            // H and K flag horizontal segments. When they differ, the only possible meeting point
            // is the vertical segment's X with the horizontal segment's Y.
            bool H = p0.Y == p1.Y, K = q0.Y == q1.Y;
            if (H != K)
            {
                var (h0, h1, v0, v1) = H ? (p0, p1, q0, q1) : (q0, q1, p0, p1);
                var x = new Pt<Plan>(v0.X, h0.Y);
                if (Exact.Min(h0.X, h1.X) <= x.X && x.X <= Exact.Max(h0.X, h1.X)
                    && Exact.Min(v0.Y, v1.Y) <= x.Y && x.Y <= Exact.Max(v0.Y, v1.Y))
                {
                    // atH and atV mark whether the point is an end of e's segment or of f's
                    // segment, whichever of them is horizontal.
                    bool atH = x == p0 || x == p1, atV = x == q0 || x == q1;
                    // If only one route has a vertex there, BendKind checks that route's
                    // neighbours against the other segment. If both do, it is Interior only when
                    // both routes pass straight through.
                    var kind = !atH && !atV ? EventKind.Interior
                        : atH && !atV ? BendKind(P, x, q0, q1)
                        : atV && !atH ? BendKind(Q, x, p0, p1)
                        : (StraightThrough(P, x) && StraightThrough(Q, x)) ? EventKind.Interior : EventKind.Touch;
                    seen.Add((kind, x.X, x.Y));
                }
            }
            else if (H ? p0.Y == q0.Y : p0.X == q0.X)
            {
                // collinear, same line
                var lo = H ? Exact.Max(Exact.Min(p0.X, p1.X), Exact.Min(q0.X, q1.X))
                           : Exact.Max(Exact.Min(p0.Y, p1.Y), Exact.Min(q0.Y, q1.Y));
                var hi = H ? Exact.Min(Exact.Max(p0.X, p1.X), Exact.Max(q0.X, q1.X))
                           : Exact.Min(Exact.Max(p0.Y, p1.Y), Exact.Max(q0.Y, q1.Y));
                // Segments that only meet end to end (hi == lo) give no Overlap. For x spans 0..4
                // and 2..6, lo = 2 and hi = 4, so the event sits at x = 2.
                if (hi > lo)
                {
                    var (X, Y) = H ? (lo, p0.Y) : (p0.X, lo);
                    seen.Add((EventKind.Overlap, X, Y));
                }
            }
        }
        return seen.Select(t => new CrossingEvent(e.Id, f.Id, t.Kind, t.X, t.Y));
    }

    private static EventKind BendKind(IReadOnlyList<Pt<Plan>> R, Pt<Plan> p, Pt<Plan> la, Pt<Plan> lb)
    {
        // index of p on route R
        int i = IndexOf(R, p);
        // A route end, or a point not on the route (-1), can only touch.
        if (i <= 0 || i == R.Count - 1) return EventKind.Touch; // endpoint on an interior segment
        bool onH = la.Y == lb.Y;
        int d1 = onH ? Math.Sign(R[i - 1].Y.CompareTo(la.Y)) : Math.Sign(R[i - 1].X.CompareTo(la.X));
        int d2 = onH ? Math.Sign(R[i + 1].Y.CompareTo(la.Y)) : Math.Sign(R[i + 1].X.CompareTo(la.X));
        // For the line y = 0 and neighbours at y = -1 and y = 1, the product is -1, so the route
        // crosses through its bend. Neighbours on the same side, or one on the line, make a Touch.
        return d1 * d2 < 0 ? EventKind.Bend : EventKind.Touch;
    }

    private static bool StraightThrough(IReadOnlyList<Pt<Plan>> R, Pt<Plan> p)
    {
        int i = IndexOf(R, p);
        if (i <= 0 || i == R.Count - 1) return false;
        var a = R[i - 1]; var b = R[i + 1];
        if (a.X == p.X && b.X == p.X) return Math.Sign(a.Y.CompareTo(p.Y)) * Math.Sign(b.Y.CompareTo(p.Y)) < 0;
        if (a.Y == p.Y && b.Y == p.Y) return Math.Sign(a.X.CompareTo(p.X)) * Math.Sign(b.X.CompareTo(p.X)) < 0;
        return false;
    }

    private static int IndexOf(IReadOnlyList<Pt<Plan>> R, Pt<Plan> p)
    {
        // Only the first visit counts, so a route that passes a point twice is classified by that
        // first occurrence.
        for (int i = 0; i < R.Count; i++) if (R[i] == p) return i;
        return -1;
    }
}
