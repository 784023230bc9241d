/*
 * Defines two immutable records: a three-way block of node and edge lists with a Low–High range,
 * and a walk pairing a decision's branches with terminals.
 */
using System.Collections.Immutable;
using System.Linq;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Candidate;

public sealed record ThreeWayBlock(ImmutableArray<NodeId> Decisions, ImmutableArray<NodeId> Merges,
    ImmutableArray<NodeId> Owned, int Low, int High, ImmutableArray<NodeId> Carried,
    ImmutableArray<(EdgeId Edge, bool Out, bool Natural)> Boundary)
{
    /// <summary>
    /// Integers use the invariant culture, so the text does not depend on locale. For example,
    /// decisions 3 and 5, merge 7, four owned nodes, range 2 to 9 and no carried nodes give "block
    /// 3+5 merge 7 owns 4 (2 to 9), boundary ...", with each edge tagged in or out, plus return
    /// when Natural.
    /// </summary>
    public override string ToString() => "block " + string.Join("+", Decisions.Select(d => d.Value))
        + " merge " + string.Join("+", Merges.Select(m => m.Value))
        + " owns " + Owned.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)
        + " (" + Low.ToString(System.Globalization.CultureInfo.InvariantCulture)
        + " to " + High.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")"
        + (Carried.IsEmpty ? "" : ", carries " + string.Join(",", Carried.Select(c => c.Value)))
        + ", boundary " + string.Join(" ", Boundary.Select(e => e.Edge.Value + (e.Out ? " out" : " in") + (e.Natural ? " return" : "")));
}

public sealed record R1sWalks(NodeId Decision, ImmutableArray<EdgeId> Branches, ImmutableArray<(EdgeId Branch, EdgeId Terminal)> Reaches);
