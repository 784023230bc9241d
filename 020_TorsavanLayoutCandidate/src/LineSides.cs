using Torsavan.Layout.Model.Frames;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// Moves the anchors of <b>straight</b> connectors round their boxes until a connector meets a
/// box on its own side.
///
/// <para>A move is kept only if the routing accepts it. Connectors with the most bends to shed
/// are taken first, for at most two rounds; after that, the ends of pairs of lines are moved
/// together.</para>
/// </summary>
public static class LineSides
{
    public const string Version = "line-sides/1";

    // Rounds of single-end moves before pairs of ends are exchanged.
    private const int Passes = 2;

    public static readonly Side[] FourSides = { Side.Left, Side.Right, Side.Top, Side.Bottom };

    public const string StraightAgainVersion = "straight-again/1";

    /// <returns>How many connectors were turned and kept.</returns>
    public static int Run(ILineSideRouting routing, StageBudget b, bool straightAgain = false)
    {
        // When straightening again is on, a kept move lets some of what was tried before it be
        // tried again.
        var tried = new HashSet<(int Line, Side From, Side To)>();
        var wasTurned = new bool[routing.Lines];
        var plan = Plan(routing, b);
        var exchanges = Moves(routing, b, new HashSet<(int, int)>());
        var turned = 0;
        for (var pass = 0; pass < Passes; pass++)
        {
            var moved = false;
            Array.Clear(wasTurned);
            // Picks the highest-gain line not yet turned this pass that still has an untried
            // wanted move; returns -1 once none is left.
            for (var line = NextTurn(plan, wasTurned, tried);
                 line >= 0;
                 line = NextTurn(plan, wasTurned, tried))
            {
                wasTurned[line] = true;
                foreach (var (from, to) in plan[line].Wanted)
                    if (tried.Add((line, from, to)))
                    {
                        // Running out of tries ends the whole run, exchanges included, and reports
                        // only what was kept so far.
                        if (!routing.CanTry)
                            return turned;
                        if (routing.Try(line, from, to))
                        {
                            turned++;
                            moved = true;
                            // A kept move shifts ends that other lines measure against, so both
                            // the single-end plan and the pair list are rebuilt from the new
                            // layout.
                            plan = Plan(routing, b);
                            exchanges = Moves(routing, b, new HashSet<(int, int)>());
                            if (!straightAgain)
                                break;
                            Again(routing, b, tried, kept: line);
                            // After a kept move the scan starts again from the best line under the
                            // rebuilt plan, instead of trying the rest of this line's wants.
                            break;
                        }
                    }
            }
            // A pass that kept nothing would repeat the same tries, so the remaining passes are
            // skipped.
            if (!moved)
                break;
        }
        // Exchanges use the list built after the last kept single-end move, never one from before
        // it.
        return turned + Exchanges(routing, b, exchanges);
    }

    // For each connector: how many bends it could shed with the best ends it could be given,
    // and the sides worth trying, best first. A connector that is already as straight as
    // anything it could be made to be tries nothing.
    private static (int Gain, List<(Side From, Side To)> Wanted)[] Plan(ILineSideRouting routing, StageBudget b)
    {
        var plan = new (int Gain, List<(Side From, Side To)> Wanted)[routing.Lines];
        for (var line = 0; line < plan.Length; line++)
        {
            plan[line] = (0, new List<(Side From, Side To)>());
            if (!routing.Movable(line))
                continue;
            var current = routing.RouteBends(line);
            var least = current;
            var (kept, keptEnd) = routing.Sides(line);
            var choices = new List<(int Bends, double Cost, Side From, Side To)>();
            foreach (var s in routing.Choices(line, fromEnd: true))
                foreach (var e in routing.Choices(line, fromEnd: false))
                {
                    b.Step();
                    var bends = routing.LeastBends(line, s, e);
                    least = Math.Min(least, bends);
                    // The current pair of sides is never offered as a choice, even when it ties
                    // the least bends.
                    if (bends < current && (s != kept || e != keptEnd))
                        choices.Add((bends, routing.Preference(line, s, e), s, e));
                }
            // Straighter first, then where the move costs least, and only then the order
            // sides happen to be numbered in.
            choices.Sort((p, q) => p.Bends != q.Bends ? p.Bends.CompareTo(q.Bends)
                  : p.Cost != q.Cost ? p.Cost.CompareTo(q.Cost)
                  : p.From != q.From ? p.From.CompareTo(q.From) : p.To.CompareTo(q.To));
            // Gain is measured against the best choice seen, including the current sides; a line
            // whose current route already matches it gets gain 0 and is never picked.
            plan[line] = (current - least, choices.Select(c => (c.From, c.To)).ToList());
        }
        return plan;
    }

    // The connector that can be straightened the most is turned next: a line in the way must
    // not get there first and spend the straight line's one chance.
    private static int NextTurn((int Gain, List<(Side From, Side To)> Wanted)[] plan,
                                bool[] turned, HashSet<(int, Side, Side)> tried)
    {
        var next = -1;
        for (var line = 0; line < plan.Length; line++)
            if (!turned[line] && plan[line].Gain > 0
                && (next < 0 || plan[line].Gain > plan[next].Gain))
                foreach (var (s, e) in plan[line].Wanted)
                    if (!tried.Contains((line, s, e)))
                    {
                        next = line;
                        break;
                    }
        return next;
    }

    // ---- what a pair of ends costs --------------------------------------------------

    /// <summary>How many bends the two ENDS alone force, ignoring every box but their own and
    /// the rule that a connector stands a little way off a shape.</summary>
    public static int LeastBends((long X, long Y, long T, long E) a, Side sa,
                                 (long X, long Y, long T, long E) b, Side sb, long clearance)
    {
        var (ax, ay) = Midpoint(a, sa);
        var (bx, by) = Midpoint(b, sb);
        var (aox, aoy) = Outward(sa);
        var (box, boy) = Outward(sb);
        // Distance from a's end to b's end measured along a's outward direction; positive means b
        // lies ahead of a.
        var along = (bx - ax) * aox + (by - ay) * aoy;
        if (aox == -box && aoy == -boy)
        {
            // The two face each other.
            return along >= 2L * clearance
                ? ((aox != 0 ? by == ay : bx == ax) ? 0 : 2)
                : 4;
        }
        if (aox == box && aoy == boy)
        {
            // The two point the same way, one still behind the other.
            if ((along <= 0 || !Across(b, aox != 0, ax, ay, clearance))
                && (along >= 0 || !Across(a, aox != 0, bx, by, clearance)))
                return 2;
            return 4;
        }
        // Perpendicular ends meet at one corner, taken on a's line of travel and b's cross
        // coordinate. Example: a leaving Right at (0,0), b leaving Top at (50,-30) gives the
        // corner (50,0), 50 out from a and 30 out from b; with clearance 10 both reach it, so one
        // bend, else three.
        var forcedX = aox != 0 ? bx : ax;
        var forcedY = aox != 0 ? ay : by;
        return (forcedX - ax) * aox + (forcedY - ay) * aoy >= clearance
            && (forcedX - bx) * box + (forcedY - by) * boy >= clearance ? 1 : 3;
    }

    /// <summary>
    /// Integer halving rounds toward zero, so an odd span puts the midpoint half a unit off centre.
    /// </summary>
    private static (long X, long Y) Midpoint((long X, long Y, long T, long E) box, Side s) => s switch
    {
        Side.Left => (box.X, (box.Y + box.E) / 2),
        Side.Right => (box.T, (box.Y + box.E) / 2),
        Side.Top => ((box.X + box.T) / 2, box.Y),
        _ => ((box.X + box.T) / 2, box.E),
    };

    private static (int X, int Y) Outward(Side s) => s switch
    {
        Side.Left => (-1, 0),
        Side.Right => (1, 0),
        Side.Top => (0, -1),
        _ => (0, 1),
    };

    // Does the point lie within the box's span across the direction of travel, widened by the
    // clearance on both sides?
    private static bool Across((long X, long Y, long T, long E) box, bool alongX,
                               long x, long y, long clearance) => alongX
        ? y > box.Y - clearance && y < box.E + clearance
        : x > box.X - clearance && x < box.T + clearance;

    // ---- exchanges ------------------------------------------------------------------

    // One end moving on its own makes a corner where another end used to sit. Moving the
    // ENDS OF TWO LINES together avoids that. Such an exchange only comes after every
    // single-end move has been tried, so it is never used where one would do.
    private static int Exchanges(ILineSideRouting routing, StageBudget b,
                                 List<(int Gain, int Mine, int Theirs, Side From,
                                       (Side From, Side To) MyMove, (Side From, Side To) TheirMove)> moves)
    {
        var turned = 0;
        var tried = new HashSet<(int, int)>();
        // A kept turn changes where the ends are, so the order is worked out again afterwards.
        for (var i = 0; i < moves.Count; i++)
        {
            var (_, mine, theirs, _, myMove, theirMove) = moves[i];
            // Each line and partner pair is tried at most once; the same set is handed to Moves,
            // so pairs already tried are left out of the rebuilt list.
            if (!tried.Add((mine, theirs)))
                continue;
            if (!routing.CanTry)
                return turned;
            if (routing.TryPair(mine, myMove.From, myMove.To, theirs, theirMove.From, theirMove.To))
            {
                turned++;
                moves = Moves(routing, b, tried);
                // Set to -1 so the loop's increment restarts the scan at the head of the rebuilt
                // list.
                i = -1;
            }
        }
        return turned;
    }

    /// <summary>Every joint move of a held end and its partner that makes the line straighter
    /// without making the partner worse, the biggest gain first.</summary>
    private static List<(int Gain, int Mine, int Theirs, Side From, (Side From, Side To) MyMove,
                         (Side From, Side To) TheirMove)> Moves(ILineSideRouting routing, StageBudget b,
                                                                HashSet<(int, int)> tried)
    {
        var found = new List<(int Gain, int Mine, int Theirs, Side From,
                              (Side From, Side To) MyMove, (Side From, Side To) TheirMove)>();
        for (var line = 0; line < routing.Lines; line++)
            if (routing.Movable(line))
                foreach (var held in routing.HeldSides(line))
                {
                    b.Step();
                    // Only held ends whose join closes when moved count as candidates.
                    if (!held.ClosesIfMoved || tried.Contains((line, held.AtPartner)))
                        continue;
                    var move = Move(routing, b, line, held);
                    if (move is null)
                        continue;
                    var (gain, mine, theirs) = move.Value;
                    found.Add((gain, line, held.AtPartner, held.End, mine, theirs));
                }
        // Biggest gain first, then line, partner and side numbers, so ties resolve the same way
        // each run.
        found.Sort((p, q) => p.Gain != q.Gain ? q.Gain.CompareTo(p.Gain)
            : p.Mine != q.Mine ? p.Mine.CompareTo(q.Mine)
            : p.Theirs != q.Theirs ? p.Theirs.CompareTo(q.Theirs)
            : p.From.CompareTo(q.From));
        return found;
    }

    private static (int Gain, (Side From, Side To) MyMove, (Side From, Side To) TheirMove)? Move(
        ILineSideRouting routing, StageBudget b, int line,
        (bool FromEnd, Side End, int AtPartner, bool PartnerFromEnd, bool ClosesIfMoved) held)
    {
        var mineBends = routing.RouteBends(line);
        var partner = held.AtPartner;
        // The other ways of meeting the partner at the same join that are straighter than now.
        var mine = new List<(int Bends, double Cost, Side From, Side To)>();
        foreach (var s in routing.Choices(line, fromEnd: !held.FromEnd, among: partner))
        {
            b.Step();
            // The held end stays put and only the other end of this line, among sides shared with
            // the partner, is varied.
            var (a, c) = held.FromEnd ? (held.End, s) : (s, held.End);
            var bends = routing.LeastBends(line, a, c);
            if (bends < mineBends)
                mine.Add((bends, routing.Preference(line, a, c), a, c));
        }
        if (mine.Count == 0)
            return null;
        // And the end that was moved aside should be no worse off than it is now.
        var (heldEnd, heldAgainst) = routing.Sides(partner);
        var heldBends = routing.RouteBends(partner);
        var theirs = new List<(int Bends, double Cost, Side From, Side To)>();
        foreach (var s in routing.Choices(partner, fromEnd: held.PartnerFromEnd, among: line))
        {
            b.Step();
            // The partner may not take the side this line is holding.
            if (s == held.End)
                continue;
            var (a, c) = held.PartnerFromEnd ? (s, heldAgainst) : (heldEnd, s);
            var bends = routing.LeastBends(partner, a, c);
            // Ties are allowed: the partner may keep its bend count but must never gain bends.
            if (bends <= heldBends)
                theirs.Add((bends, routing.Preference(partner, a, c), a, c));
        }
        if (theirs.Count == 0)
            return null;
        mine.Sort(PairOrder);
        theirs.Sort(PairOrder);
        // Gain counts only this line's bends shed; the partner's change, which is zero or better,
        // is not added.
        return (mineBends - mine[0].Bends, (mine[0].From, mine[0].To), (theirs[0].From, theirs[0].To));
    }

    private static int PairOrder((int Bends, double Cost, Side From, Side To) p,
                                 (int Bends, double Cost, Side From, Side To) q) =>
        p.Bends != q.Bends ? p.Bends.CompareTo(q.Bends)
        : p.Cost != q.Cost ? p.Cost.CompareTo(q.Cost)
        : p.From != q.From ? p.From.CompareTo(q.From) : p.To.CompareTo(q.To);

    // After a kept move, every tried move of another line that could still make that line fully
    // straight is taken off the tried list, so it is tried again. The line just kept is left
    // alone.
    private static void Again(ILineSideRouting routing, StageBudget b,
                              HashSet<(int Line, Side From, Side To)> tried, int kept)
    {
        var revived = new List<(int Line, Side From, Side To)>();
        foreach (var key in tried)
        {
            b.Step();
            // Only moves that would now reach zero bends come back; anything less straight stays
            // tried.
            if (key.Line == kept || routing.LeastBends(key.Line, key.From, key.To) != 0)
                continue;
            revived.Add(key);
        }
        // Removal is done apart from the scan because a HashSet cannot change while it is being
        // enumerated.
        foreach (var key in revived)
            tried.Remove(key);
    }
}
