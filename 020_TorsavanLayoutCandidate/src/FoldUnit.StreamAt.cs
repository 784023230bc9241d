using System.Collections.Generic;
using System.Collections.Immutable;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Optimizer;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// The generation unit: an ordered list of chain node ids, cut into bands by a fold composition.
/// </summary>
public sealed partial class FoldUnit
{
    /// <summary>
    /// The band's connection stream for one flow: its slice of the chain order, whether that slice runs
    /// reversed, and whether the band streams in from the previous band or out to the next one.
    /// </summary>
    private BandStream StreamAt(FoldComposition c, bool[] flowPorts, int band, StageBudget b)
    {
        // band orientation: +1 forward, -1 reversed; each serpentine fold flips the following band
        int bandCount = c.K;
        int[] sgn = new int[bandCount];
        sgn[0] = +1;
        // Forms[k-1] is the fold between bands k-1 and k; two serpentine folds cancel, restoring
        // forward order.
        for (int k = 1; k < bandCount; k++) sgn[k] = c.Forms[k - 1] == Serpentine ? -sgn[k - 1] : sgn[k - 1];
        // Band 0 starts at the chain head; band k starts at Cuts[k-1], so Cuts holds one start
        // index per band after the first.
        int start = band == 0 ? 0 : c.Cuts[band - 1];
        // The last band runs to the chain end, so Cuts needs only K-1 entries.
        int end = band < bandCount - 1 ? c.Cuts[band] : _nodeCount;
        var slice = new List<NodeId>();
        // The slice keeps chain order; reversal is passed as a flag rather than applied here.
        for (int j = start; j < end; j++) slice.Add(_order[j]);
        return StreamOf(slice, sgn[band] < 0,
            // the band's boundary streams: ingress from the previous band, egress to the next one
            band > 0 && flowPorts[band - 1], band < bandCount - 1 && flowPorts[band], b);
    }
}
