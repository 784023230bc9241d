using System.Collections.Immutable;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// The built structural scene, decoded into the plain geometry of
/// <see cref="BandModel.Witness"/> — for FlowIR R9, the corridor-adapted geometry of Math.md
/// §10.2 and its construction ledger CT.
/// </summary>
internal sealed record BandLayout(
    Dictionary<EdgeId, (Side Exit, Side Entry)> Places,
    Dictionary<NodeId, (Dyadic X, Dyadic Y)> Centres,
    Dictionary<EdgeId, List<(Dyadic X, Dyadic Y)>> Routes,
    Dictionary<EdgeId, (Dyadic X, Dyadic Y, Dyadic W, Dyadic H, int Column, Dyadic Row)> Labels,
    List<(bool TransitorySharedExit, NodeId Node, Side Side, ImmutableArray<EdgeId> Edges)> Trees,
    bool Licensed,
    // S09: the sibling pair decode (S09-WEDGE-PAIR) — null on the S08 shapes. In the solve
    // model the pair constant is a C1-smoothness axiom of the band's side class, so it is
    // recorded as-is; P02 (Math.md §24.2) re-checks it in the placed witness and names this
    // decode as the spec's OrderedPairDecode refinement — the single guarded interpretation
    // validation/render/replay/evidence all consume.
    PairChoice? Pair = null,
    // S09: the K.6 residue realisation attachment — null on the S08 shapes. For search
    // shapes, Buses carries the X03 widened maximal systems so validation, solving, and
    // evidence all consume one propagation-closed bus relation.
    ImmutableArray<NodeId> Buses = default);
