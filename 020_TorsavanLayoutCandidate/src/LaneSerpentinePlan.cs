/*
 * Holds one serpentine arrangement of lanes, each a list of signed node columns, plus edge ids;
 * the text form prints a sign of 0 or less as '-', e.g. (+[1,2] -[3] | +[4]; h-v-h 7).
 */
using System.Collections.Immutable;
using System.Linq;
using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// One arrangement of lane columns in a serpentine (U-turn) pattern.
/// </summary>
public sealed record LaneSerpentinePlan(int Index, ImmutableArray<ImmutableArray<LaneColumnPlan>> Lanes,
    ImmutableArray<EdgeId> Templates) {

    /// <summary>
    /// Like Bands, set only through an initializer; both count in record equality but are left out
    /// of ToString.
    /// </summary>
    public int Against {
        get; init;
    }

    public int Bands {
        get; init;
    }

    /// <inheritdoc />
    public override string ToString() => "("
        + string.Join(" | ", Lanes.Select(l => string.Join(" ", l.Select(
            c => (c.Sign > 0 ? "+" : "-") + "[" + string.Join(",", c.Members.Select(n => n.Value)) + "]"))))
        + (Templates.IsEmpty ? "" : "; h-v-h " + string.Join(",", Templates.Select(e => e.Value)))
        + ")";
}
