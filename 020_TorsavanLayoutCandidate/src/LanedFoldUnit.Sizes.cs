using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

public sealed partial class LanedFoldUnit
{
  /// <summary>A node's half extents in the planning frame.</summary>
  private (Dyadic Width, Dyadic Height) HalfOf(NodeId n)
  {
    var s = _map.ToPlan(_a.Sizes.Nodes[n]);
    return (Half(s.Width), Half(s.Height));
  }

  /// <summary>A label's extents in the planning frame.</summary>
  private (Dyadic Width, Dyadic Height) LabelOf(EdgeId e)
  {
    var s = _map.ToPlan(_a.Sizes.Labels[e]);
    return (s.Width, s.Height);
  }
}
