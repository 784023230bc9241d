using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using Torsavan.Layout;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// Cache of ring placements already computed, reused across candidate searches.
/// </summary>
public sealed class RingMemo
{
    /// <remarks>
    /// Every search below (the free build, the relaxed embedding, the refit comb) is deterministic
    /// and exhaustive under its inputs, so a memoised result is authoritative for the key it was
    /// computed under. The inputs ARE the key, field for field: the ring and path, the caps, the
    /// request's loop program, and the prepared endpoints the search scores against -- the
    /// obligation is that the derived inputs it excludes never change its answer under one of
    /// those keys, which holds because `Fit` memoises only a run that never reached the budget.
    /// </remarks>
    internal Dictionary<(bool Decorated, long Key), Frame> Frames { get; } = [];

    /// <summary>
    /// Arranged starts with one empty slot per fold, so folds must not be added or removed after
    /// construction or the indexes drift apart.
    /// </summary>
    internal sealed class Frame(int[] path, int[] anchor, List<RingPlacement.Split> folds)
    {
        public int[] Path { get; } = path;
        public int[] Anchor { get; } = anchor;
        public List<RingPlacement.Split> Folds { get; } = folds;
        /// <summary>
        /// Slots stay default until an arrangement for that fold is computed.
        /// </summary>
        public RingPlacement.Arrangement[] Arranged { get; } = new RingPlacement.Arrangement[folds.Count];
    }
}
