using System.Collections.Immutable;
using System.Globalization;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Optimizer;
using M = Torsavan.Layout.Model;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// One non-overlapping group of dropped nodes with the single kept node reachable from
/// all of it (Theory 03 item 6).
/// </summary>
public sealed record X02Attachment(
    ImmutableArray<NodeId> Nodes, ImmutableArray<EdgeId> Internal,
    ImmutableArray<EdgeId> Boundary, ImmutableArray<EdgeId> Returns,
    ImmutableArray<EdgeId> Outbound)
{
    /// <summary><c>"pendant"</c> (one boundary edge), <c>"shared-exit"</c> (more) or
    /// <c>"zero-boundary"</c> (the residual's own component).</summary>
    public string Kind => Boundary.Length switch { 0 => "zero-boundary", 1 => "pendant", _ => "shared-exit" };
}

/// <summary>
/// X02: one Zero-decomposition. The survivor is the <b>deterministically-least kept
/// node</b>; ownership tracks the survivor's role thereafter (Theory 03).
/// </summary>
public sealed record X02Decomposition(
    NodeId Survivor, ImmutableArray<NodeId> Kept, ImmutableArray<X02Attachment> Attachments,
    ImmutableArray<(EdgeId, int Owner)> ReturnOwners, bool Rebuilt);

/// <summary>
/// X02 classification: every connected active subgraph with at most <b>one kept node is
/// Zero</b> (Theory 03 item 7) and decomposes by <b>deterministic choice of the
/// least kept candidate as survivor</b>, failing <b>only</b> when <b>no</b> attachment
/// can be completed exactly (<em>s_D</em> / D-README item 8). <see cref="Decompositions"/>
/// is in fixpoint order (the later survivor may own the earlier's returns via the
/// survivor-chain rule); the T01 Zero level check runs <b>after</b> ownership resolves,
/// because a per-surviving return fixture's outboundLevel references an endpoint the
/// scenario's Drop<c>_owner</c> later reassigns away (a scenario overlap, not a kernel one).
/// </summary>
public sealed record X02Result(ImmutableArray<string> Classes, ImmutableArray<X02Decomposition> Decompositions)
{
    /// <summary>True when the whole gate classified <c>Decomposed</c>.</summary>
    public bool Decomposed => Classes.Length == 1 && Classes[0] == "Decomposed";

    /// <inheritdoc />
    public override string ToString()
        => string.Join(", ", Classes) + "; " + string.Join(" | ", Decompositions.Select(d =>
            $"survivor {d.Survivor.Value}, kept {d.Kept.Length.ToString(CultureInfo.InvariantCulture)}, attachments "
            + string.Join(" ", d.Attachments.Select(a => $"{a.Kind}({string.Join(",", a.Nodes.Select(n => n.Value))})"))
            + (d.Rebuilt ? ", rebuilt" : ", NOT rebuilt")));
}
