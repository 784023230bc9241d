using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

public sealed partial class LaneSerpentineUnit
{
    /// <summary>A node's half extents in the planning frame.</summary>
    private (Dyadic Width, Dyadic Height) HalfOf(NodeId n)
    {
        var s = _map.ToPlan(_a.Sizes.Nodes[n]);
        return (Half(s.Width), Half(s.Height));
    }
}
