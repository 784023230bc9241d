/*
 * Runs one seek pass of the layout search at a size and place, and judges whether a drawn route
 * runs with or against the flow. SeekAt and FirstPlace pack their arguments into a SeekFrame and
 * hand it by ref to SeekPass or IsKeptPlace; SeekAt then copies the frame's found value back to
 * its caller. SeekPass resets the pass state, runs Try, and maps the outcome to -1 (stop), 0 (size
 * refused) or 1 (pass done). ClimbsBack wraps positions and a route in frames for RouteDirection.
 */
using System.Collections.Immutable;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Measurement;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Search;

internal sealed partial class FreeProgress
{
    private static int RouteDirection(Dictionary<string, (double x, double y)> c, ref FreeProgress.FlowFrame a, ref FreeProgress.RouteFrame b)
    {
        // A route leaving or entering a node with no centre decides nothing.
        if (!c.TryGetValue(b.route.From.Value, out var p) || !c.TryGetValue(b.route.To.Value, out var q))
        {
            return 0;
        }

        // Only the flow axis counts, and a shift within one unit is level: a route from y 10 to y
        // 10.5 gives 0, to y 12 gives 1, to y 8 gives -1.
        var dd = (a.flowIsY ? q.y : q.x) - (a.flowIsY ? p.y : p.x);
        return dd < -1d ? -1 : dd > 1d ? 1 : 0;
    }

    /// <summary>Whether a line between runs goes up (-1), level (0) or down (1) the flow.</summary>
    private static int ClimbsBack(Dictionary<string, (double X, double Y)> positions, DrawnRoute32 route,
        Dictionary<string, int> run, bool flowIsY)
    {
        var flow = new FlowFrame { run = run, flowIsY = flowIsY };
        var at = new RouteFrame { route = route };
        return RouteDirection(positions, ref flow, ref at);
    }

    private bool FirstPlace(int place, int sweeps, int first)
    {
        var frame = new SeekFrame { owner = this, first = first, sweeps = sweeps };
        return IsKeptPlace(place, ref frame);
    }

    /// <summary>One seek pass at a size and place; a found size is written back to found.</summary>
    private int SeekAt(int at, int place, ref long spent, ref int found, long budget, CancellationToken token,
        ISyntheticSizeProvider provider, int sweeps, int first)
    {
        var frame = new SeekFrame { owner = this, first = first, sweeps = sweeps, budget = budget, token = token,
            provider = provider, found = found };
        var step = SeekPass(at, place, ref spent, ref frame);
        // Found changes only when the pass clears _seeking; otherwise the caller's value is
        // written back as it was.
        found = frame.found;
        return step;
    }

    private bool IsKeptPlace(int place, ref FreeProgress.SeekFrame a)
    {
        // Because && binds before ||, place 0 is kept on its own, and the first place is kept only
        // under TightDeparture.
        return place == 0 || _rules.TightDeparture && place == a.first;
    }

    private enum Tried
    {
        Done,

        SizeRefused,

        Stop
    }

    private int SeekPass(int at, int place, ref long spent, ref FreeProgress.SeekFrame a)
    {
        _variant = 0;
        _same = 0;
        // _seeking is set before Try so that a false value afterwards shows that Try cleared it,
        // which is the only case that records at as found.
        _seeking = true;
        var state = Try(at, false, place, a.sweeps, ref spent, a.budget, a.token, a.provider, false, out var pass);
        if (state == FreeProgress.Tried.Stop)
        {
            return -1;
        }

        if (state == FreeProgress.Tried.SizeRefused)
        {
            return 0;
        }

        // A pass still seeking under NewspaperRuns, and not a ring, must also pass SameDirection
        // on the same budget, or it stops like Try's Stop.
        if (_seeking && _rules.NewspaperRuns && !pass.Ring && !SameDirection(ref spent, a.budget, a.token, pass))
        {
            return -1;
        }

        if (!_seeking)
        {
            a.found = at;
        }

        return 1;
    }

    private readonly record struct PassAt(
        string Name,
        AdmittedContext Assigned,
        AdaptedRequest Adapted,
        Dyadic Departure,
        int Sweep,
        UniformScale Rung,
        bool RowsPerLane,
        bool Ring,
        bool Tight,
        bool Inset) : IEquatable<FreeProgress.PassAt>
    {
        public string Name { get; init; } = Name;
        public AdmittedContext Assigned { get; init; } = Assigned;
        public AdaptedRequest Adapted { get; init; } = Adapted;
        public Dyadic Departure { get; init; } = Departure;
        public int Sweep { get; init; } = Sweep;
        public UniformScale Rung { get; init; } = Rung;
        public bool RowsPerLane { get; init; } = RowsPerLane;
        public bool Ring { get; init; } = Ring;
        public bool Tight { get; init; } = Tight;
        public bool Inset { get; init; } = Inset;
    }

    internal sealed record KeptRow(FreeHeld Held, int At, bool Upper);

    private struct FlowFrame
    {
        public FreeRecord @record;
        public Dictionary<string, int> run;
        public bool flowIsY;
    }

    private struct RouteFrame
    {
        public DrawnRoute32 route;
    }

    /// <summary>
    /// Carries the pass arguments by ref, so SeekPass can write found into the frame without
    /// another out parameter.
    /// </summary>
    private struct SeekFrame
    {
        public FreeProgress owner;
        public int first;
        public int sweeps;
        public long budget;
        public CancellationToken token;
        public ISyntheticSizeProvider provider;
        public int found;
    }
}
