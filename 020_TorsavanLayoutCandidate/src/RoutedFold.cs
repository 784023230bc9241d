using Torsavan.Layout.Model.Frames;

namespace Torsavan.Layout.Candidate;

/// <summary>One routed fold of the free build: its band count and pass, the rows and kept
/// columns it was laid on, the bans, join order, claims and returns setting it was routed
/// under, and, once routed, its work, its (bends, length) totals and the drawing that stands
/// for it.</summary>
internal sealed class RoutedFold(int k, int pass, int[] row, (int[], int, int[], int[], int[]) columns,
    HashSet<(int, int, Side)> banned, List<int>[] joinOrder, bool claimsOff, bool returnsLast)
{
    public int K { get; } = k;
    public int Pass { get; } = pass;
    public int[] Row { get; } = row;
    public (int[], int, int[], int[], int[]) Columns { get; } = columns;
    public HashSet<(int, int, Side)> Banned { get; } = banned;
    public List<int>[] JoinOrder { get; } = joinOrder;
    public bool ClaimsOff { get; } = claimsOff;
    public bool ReturnsLast { get; } = returnsLast;
    public long Work { get; set; }
    public (long bends, long length) Totals { get; set; }
    public FreeOutcome Drawn { get; set; }
    public FreeOutcome Stands { get; set; }
}
