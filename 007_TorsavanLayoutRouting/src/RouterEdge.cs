namespace Torsavan.Layout.Routing;

using System.Linq;
using System.Collections.Immutable;

/// <summary>
/// An edge's return lanes: the vertical lanes its segments ride outside
/// the row block. There is no target lane for a phantom-to-real edge
/// (the arrow enters at the source lane).
/// </summary>
/// <param name="Source">The source port lane.</param>
/// <param name="CrossLane">Whether the edge rides a crossBand lane.</param>
/// <param name="Target">The target port lane; <c>null</c> for a phantom-to-real edge.</param>
public sealed record ReturnLanes(Interval Source, bool CrossLane, Interval? Target);

/// <summary>
/// A layout edge as the router consumes it.
/// </summary>
/// <param name="Id">The edge id.</param>
/// <param name="From">The source node id.</param>
/// <param name="To">The target node id.</param>
/// <param name="NaturalReturn">
/// Whether the edge returns via a natural cross-band lane; stated, not
/// read off the node types (the caller's routing-metadata reader decides).
/// </param>
/// <param name="Straight">Whether the edge is straight.</param>
/// <param name="PortPairs">
/// The port attachments, empty when the edge carried none.
/// </param>
/// <param name="Label">The label's content-box size, or <c>null</c> when unlabeled.</param>
/// <param name="LabelCrossBand">A cross lane's horizontal extent, or <c>null</c>.</param>
/// <param name="LabelSourceOffset">A phantom-to-real edge's vertical offset from its source port.</param>
/// <param name="ReturnLanes">Fold-only: the edge's return lanes; otherwise <c>null</c>.</param>
public sealed record RouterEdge(string Id,
                                string From,
                                string To,
                                bool NaturalReturn,
                                bool Straight,
                                ImmutableArray<PortPair> PortPairs,
                                LabelSize? Label,
                                Interval? LabelCrossBand,
                                float? LabelSourceOffset,
                                ReturnLanes? ReturnLanes);
