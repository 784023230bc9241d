/*
 * Checks whether lanes placed side by side across the flow fit a pool width, returning refusal
 * text when they cannot and null otherwise. Rooms gives each lane its flow length, Headers tests
 * the sum of the header minima alone, and Content adds each lane's node demand as gathered by
 * LaneTally. Content expects its minima, room and lanes lists to share one lane index. In Headers
 * and Content, an overflowing sum returns null instead of a refusal.
 */
using System;
using System.Collections.Generic;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

public static class LanePoolBound
{
    public const string Version = "lane-pool-bound/1";
    public const string HeadersRefusal = "LaneHeadersExceedPool";
    public const string ContentRefusal = "LaneContentExceedsPool";

    /// <summary>
    /// A margin of 16, added to each node's along size in LaneTally.Add and to a lane's widest
    /// cross need in Content.
    /// </summary>
    private static readonly Dyadic Clear = Dyadic.FromInteger(16L);

    public static Dyadic[] Rooms(DomainRequest request, AdmittedSizes sizes, Rect<Plan> inner)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(sizes);
        // Flow room is the inner rectangle's Y extent; if MaxY minus MinY overflows, every lane
        // starts from zero.
        var flow = Dyadic.TryAdd(inner.MaxY, -inner.MinY, out var height) ? height : Dyadic.Zero;
        var rooms = new Dyadic[request.Lanes.Length];
        for (var lane = 0; lane < rooms.Length; lane++)
        {
            var spec = request.Lanes[lane];
            // Only a header whose physical place maps to the plan's Top or Bottom side takes room
            // from the flow; other sides and unmapped places keep the full extent. Example: an
            // extent of 200 with a top header 30 thick gives a room of 170. If that subtraction
            // overflows, the full extent is kept.
            var headerAcross = spec.HeaderSide is PhysicalPlace place
                && PlaceMap.ToPlan(request.Map, place).TryGetValue(out var side)
                && side is Side.Top or Side.Bottom;
            rooms[lane] = headerAcross && Dyadic.TryAdd(flow, -sizes.HeaderThickness[spec.Id], out var left) ? left : flow;
        }
        return rooms;
    }

    public static bool Shared(AdmittedSizes sizes)
    {
        ArgumentNullException.ThrowIfNull(sizes);
        // True only when both loose size sets are absent.
        return sizes.Loose == null && sizes.LooseTwo == null;
    }

    public static string? Headers(Dyadic pool, IReadOnlyList<Dyadic> minima)
    {
        ArgumentNullException.ThrowIfNull(minima);
        var total = Dyadic.Zero;
        for (var lane = 0; lane < minima.Count; lane++)
        {
            // An overflowing sum returns null, so no refusal is reported.
            if (!Dyadic.TryAdd(total, minima[lane], out total))
            {
                return null;
            }
        }
        // Example: minima 40 and 50 against a pool of 80 total 90, which refuses; a total equal to
        // the pool passes.
        if (total <= pool)
        {
            return null;
        }
        return $"{Version}: the lanes' header minima {Terms(minima)} = {total.ToFractionString()} across exceed the pool {pool.ToFractionString()}; every size assignment and every arrangement of every stage shares them, so the request ends";
    }

    public static string? Content(Dyadic pool, IReadOnlyList<Dyadic> minima, IReadOnlyList<Dyadic> room, IReadOnlyList<LaneTally> lanes)
    {
        ArgumentNullException.ThrowIfNull(minima);
        ArgumentNullException.ThrowIfNull(room);
        ArgumentNullException.ThrowIfNull(lanes);
        var needs = new Dyadic[lanes.Count];
        var total = Dyadic.Zero;
        // Any overflowed tally makes the whole check return null before any lane is judged.
        for (var lane = 0; lane < lanes.Count; lane++)
        {
            if (lanes[lane].Overflow)
            {
                return null;
            }
        }
        for (var lane = 0; lane < lanes.Count; lane++)
        {
            var tally = lanes[lane];
            // A lane without nodes needs only its header minimum.
            needs[lane] = minima[lane];
            if (tally.Nodes > 0)
            {
                if (room[lane].Sign <= 0)
                {
                    return $"{Version}: lane {Inv.S(lane)} holds {Inv.S(tally.Nodes)} node(s) and its header band leaves no flow room";
                }
                // Finds the least k (shared) with k times the room at least the lane's summed
                // along length, while stacked tracks k times the narrowest node; k may not pass
                // the node count. Example: room 100, along 250, three nodes, narrowest 40: k rises
                // to 2 (reach 200) and then 3 (reach 300), and stacked ends at 120.
                var shared = 1;
                var reach = room[lane];
                var stacked = tally.Narrowest;
                while (reach < tally.Along)
                {
                    // With only two nodes in that example, reach 200 still falls short when shared
                    // already equals 2, so the lane is refused.
                    if (shared == tally.Nodes)
                    {
                        return $"{Version}: lane {Inv.S(lane)}'s node boxes widened by 8 along the flow need {tally.Along.ToFractionString()}, more than {Inv.S(shared)} times its flow room {room[lane].ToFractionString()}";
                    }
                    shared++;
                    if (!Dyadic.TryAdd(reach, room[lane], out reach) || !Dyadic.TryAdd(stacked, tally.Narrowest, out stacked))
                    {
                        return null;
                    }
                }
                // Continuing the example with a widest node of 60: max(60, 120) + 16 = 136, which
                // replaces the header minimum when it is larger.
                var widest = tally.Widest >= stacked ? tally.Widest : stacked;
                if (!Dyadic.TryAdd(widest, Clear, out widest))
                {
                    return null;
                }
                if (widest > needs[lane])
                {
                    needs[lane] = widest;
                }
            }
            if (!Dyadic.TryAdd(total, needs[lane], out total))
            {
                return null;
            }
        }
        if (total <= pool)
        {
            return null;
        }
        return $"{Version}: at this size assignment the lanes need at least {Terms(needs)} = {total.ToFractionString()} across, above the pool {pool.ToFractionString()} (each lane its header minimum, or 16 more than its widest node or than k times its narrowest, k the least count of its nodes that share one flow position)";
    }

    /// <summary>
    /// Renders the values as fractions joined by " + " for the refusal text.
    /// </summary>
    private static string Terms(IReadOnlyList<Dyadic> values)
    {
        var terms = new string[values.Count];
        for (var index = 0; index < values.Count; index++)
        {
            terms[index] = values[index].ToFractionString();
        }
        return string.Join(" + ", terms);
    }

    /// <summary>
    /// Running tally of one lane's nodes: the count, the summed along sizes each widened by 16, and
    /// the narrowest and widest cross sizes. It is a struct, so Add must be called on the stored
    /// value rather than on a copy for the totals to persist.
    /// </summary>
    public struct LaneTally
    {
        public int Nodes { get; private set; }

        public Dyadic Along { get; private set; }

        public Dyadic Narrowest { get; private set; }

        public Dyadic Widest { get; private set; }

        public bool Overflow { get; private set; }

        public void Add(Dyadic cross, Dyadic along)
        {
            // On overflow the node is not counted and Overflow is set, which later makes Content
            // return null.
            if (!Dyadic.TryAdd(along, Clear, out var widened) || !Dyadic.TryAdd(Along, widened, out var reach))
            {
                Overflow = true;
                return;
            }
            Along = reach;
            // The first node sets both Narrowest and Widest, whatever their default zero values
            // are.
            if (Nodes == 0 || cross < Narrowest)
            {
                Narrowest = cross;
            }
            if (Nodes == 0 || cross > Widest)
            {
                Widest = cross;
            }
            Nodes++;
        }
    }
}
