/*
 * Bundles a layout prepass's results as required, init-only immutable collections, and Describe
 * flattens them into one semicolon-separated text line; Postdominators is held but not printed.
 */
using System.Collections.Immutable;
using System.Linq;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Candidate;

public sealed class Prepass4
{
    public required ImmutableArray<NodeId> CanonicalOrder { get; init; }
    public required ImmutableArray<NaturalReturn> Returns { get; init; }
    public required X02Result X02 { get; init; }
    public required ImmutableSortedDictionary<NodeId, NodeId> Postdominators { get; init; }
    public required ImmutableArray<R1sWalks> Walks { get; init; }
    public required ImmutableArray<ThreeWayBlock> Blocks { get; init; }

    /// <summary>
    /// Every empty list except the canonical order prints "none"; returns render as edge&gt;header,
    /// walks as decision[branch&lt;terminal,...], and blocks use ThreeWayBlock.ToString joined by "
    /// | ".
    /// </summary>
    public string Describe() => $"canonical order {string.Join(",", CanonicalOrder.Select(n => n.Value))}; "
        + $"returns {(Returns.IsEmpty ? "none" : string.Join(",", Returns.Select(r => r.Edge.Value + ">" + r.Header.Value)))}; "
        + $"X02 {X02}; R1s {(Walks.IsEmpty ? "none" : string.Join(" ", Walks.Select(w => w.Decision.Value + "[" + string.Join(",", w.Reaches.Select(r => r.Branch.Value + "<" + r.Terminal.Value)) + "]")))}; "
        + $"blocks {(Blocks.IsEmpty ? "none" : string.Join(" | ", Blocks))}";
}
