using System.Collections.Immutable;

namespace Torsavan.Layout.Candidate;

/// Measures laned bodies with LaneRowsModel.
public static class LaneRowsFit
{
    /// <summary>
    /// ThreadStatic keeps each thread's listener separate; Measure itself never invokes it.
    /// </summary>
    [ThreadStatic] private static Action<LaneRowsReport>? s_listener;

    /// A per-thread listener for reports.
    public static Action<LaneRowsReport>? Listener { get => s_listener; set => s_listener = value; }

    /// Measures the laned body: its pool and along extents as points, and the fold
    /// under each of the four flag combinations.
    internal static LaneRowsReport Measure(LaneRowsInput read)
    {
        var model = new LaneRowsModel(read);
        var folds = ImmutableArray.CreateBuilder<LaneRowsFold>(4);
        // Folds are added in order (false,false), (false,true), (true,false), (true,true) for
        // descending and cornerFirst.
        foreach (var descending in new[] { false, true })
            foreach (var cornerFirst in new[] { false, true })
                folds.Add(model.Fold(descending, cornerFirst));
        return new(read.Direction, model.Points(read.PoolX1 - read.PoolX0),
                   model.Points(read.AlongEnd - read.AlongStart), folds.ToImmutable());
    }
}
