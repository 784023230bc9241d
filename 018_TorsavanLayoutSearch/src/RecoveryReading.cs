using Torsavan.Layout.Candidate;
using Torsavan.Layout.Model.Frames;

namespace Torsavan.Layout.Search;

/// <summary>
/// The recovery's reading of a full-span free row, which names the geometry but keeps the row
/// only as a last resort.
/// </summary>
internal static class RecoveryReading
{
    /// <summary>The verdict a kept reading carries instead of naming its own success.</summary>
    public const string LastResort = " runs across the slide as a whole, one row: kept as the recovery's last resort";

    /// <summary>The verdict a refused reading wears inside its reason.</summary>
    public const string NotWanted = " runs across the slide as a whole, one row: not kept, ";

    /// <summary>The slack every position comparison allows.</summary>
    public const double Tolerance = 1.0;

    /// <summary>Whether a request is read this way: flowing top to bottom with no lanes.</summary>
    public static bool Reads(FlowDirection direction, int lanes) =>
        direction == FlowDirection.TopDown && lanes == 0;

    /// <summary>The members the runs hold, the reading's own account of how many it read the chart by.</summary>
    public static long Members(IReadOnlyList<FreeRun> runs)
    {
        long n = 0;
        foreach (var run in runs)
        {
            n += run.Members.Length;
        }

        return n;
    }

    /// <summary>The verdict the reading reaches, or null once it reads the runs cleanly.</summary>
    /// <remarks>
    /// <para>It returns a refusal when a run is read the wrong way around, LastResort when more than
    /// one member is read with no full downward column and fewer than two rows, and null otherwise.</para>
    /// </remarks>
    public static string? TopDown(FlowDirection direction, int lanes, IReadOnlyList<FreeRun> runs, IReadOnlyDictionary<string, (double X, double Y)> centres)
    {
        // Requests that do not flow top to bottom without lanes are never judged here.
        if (!Reads(direction, lanes))
        {
            return null;
        }

        double? previous = null;      // an earlier column's x
        double? previousRow = null;   // an earlier row's y
        int fullDown = 0;
        int fullRows = 0;
        int counted = 0;
        foreach (var run in runs)
        {
            counted += run.Members.Length;
            var spanning = run.Members.Length > 1;
            // Only a run with two or more members counts as read backwards; a single member has no
            // direction.
            if (spanning && run.Direction == "Left")
            {
                return " has a row read right to left, refused by the recovery";
            }

            // A run that is empty, or whose first member has no centre, is skipped. Its members
            // still count toward the total.
            if (run.Members.Length == 0 || !centres.TryGetValue(run.Members[0], out var first))
            {
                continue;
            }

            if (run.Direction is "Down" or "Up")
            {
                var (down, up) = Extent(run, first.Y, centres);
                if (spanning && run.Direction == "Up" && up)
                {
                    return " has a column read upward, refused by the recovery";
                }

                if (run.Direction == "Down" && down)
                {
                    fullDown++;
                }

                // Columns must step left to right, allowing up to Tolerance of leftward drift.
                if (previous is { } before && first.X < before - Tolerance)
                {
                    return " has its columns stepping right to left, refused by the recovery";
                }

                previous = first.X;
            }
            else
            {
                if (previousRow is { } above && first.Y < above - Tolerance)
                {
                    return " has its rows stacked upward, refused by the recovery";
                }

                // A new row is counted only when it sits more than Tolerance below the last one,
                // so runs at the same height count as one row.
                if (previousRow is not { } below || first.Y > below + Tolerance)
                {
                    fullRows++;
                }

                previousRow = first.Y;
            }
        }

        // For example, three members in one row with no full downward column gives LastResort;
        // with a second row it reads cleanly.
        return counted > 1 && fullDown == 0 && fullRows < 2 ? LastResort : null;
    }

    /// <summary>Whether any of a run's members lies below or above its first.</summary>
    private static (bool Down, bool Up) Extent(FreeRun run, double first, IReadOnlyDictionary<string, (double X, double Y)> centres)
    {
        var down = false;
        var up = false;
        foreach (var member in run.Members)
        {
            if (centres.TryGetValue(member, out var c))
            {
                // Members without a centre are ignored, so a run can report neither direction.
                down |= c.Y > first + Tolerance;
                up |= c.Y < first - Tolerance;
            }
        }

        return (down, up);
    }
}
