using System.Collections.Generic;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// One band of a fold composition as it is placed: the band's own layout, read in its local
/// frame, and the offset (OX, OY) of its box's near corner in the composition's frame. A band of
/// sign -1 runs against the flow, so its layout is mirrored along the flow axis (Y): a local
/// point's flow coordinate is read from the box's far end, and Top and Bottom trade places.
/// </summary>
internal sealed class Placed
{
    public int Index { get; init; }

    /// <summary>+1 for a band read with the flow, -1 for one read against it.</summary>
    public int Sign { get; init; }

    public List<NodeId> Nodes { get; init; } = new();

    public BandLayout Layout { get; init; } = null!;

    /// <summary>The band layout's content box in its local frame.</summary>
    public (Dyadic MinX, Dyadic MaxX, Dyadic MinY, Dyadic MaxY) Local { get; init; }

    public Dyadic OX { get; set; }

    public Dyadic OY { get; set; }

    /// <summary>The (node, side) pairs, in the composition's frame, that in-band edges take.</summary>
    public HashSet<(NodeId, Side)> Used { get; } = new();

    public Dyadic Width => FoldUnit.Sub(Local.MaxX, Local.MinX);

    public Dyadic Height => FoldUnit.Sub(Local.MaxY, Local.MinY);

    /// <summary>The placed box's far corner.</summary>
    public Dyadic X1 => FoldUnit.Add(OX, Width);

    public Dyadic Y1 => FoldUnit.Add(OY, Height);

    /// <summary>A local X as an offset from the placed box's near edge.</summary>
    public Dyadic RelX(Dyadic x) => FoldUnit.Sub(x, Local.MinX);

    /// <summary>A local Y as an offset from the placed box's near edge, mirrored for sign -1.</summary>
    public Dyadic RelY(Dyadic y) => Sign > 0 ? FoldUnit.Sub(y, Local.MinY) : FoldUnit.Sub(Local.MaxY, y);

    /// <summary>A local point in the composition's frame.</summary>
    public (Dyadic X, Dyadic Y) G((Dyadic X, Dyadic Y) p) => (FoldUnit.Add(OX, RelX(p.X)), FoldUnit.Add(OY, RelY(p.Y)));

    /// <summary>A local side in the composition's frame.</summary>
    public Side Map(Side side) => Sign > 0 ? side : side switch
    {
        Side.Top => Side.Bottom,
        Side.Bottom => Side.Top,
        _ => side,
    };
}
