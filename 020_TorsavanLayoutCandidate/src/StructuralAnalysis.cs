using System.Collections.Immutable;
using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// The structure the layout problem is derived from: the entry, the anchors, the components, the natural
/// returns, the acyclic remainder, and the residue when there is one.
/// </summary>
public sealed class StructuralAnalysis {
  internal StructuralAnalysis(
      EntryRule rule,
      NodeId entry,
      ImmutableArray<NodeId> anchors,
      ImmutableArray<ImmutableArray<NodeId>> components,
      ImmutableArray<NaturalReturn> returns,
      ImmutableArray<EdgeId> forward,
      ImmutableArray<NodeId> residueNodes,
      int residueEdges) {
    Rule = rule;
    Entry = entry;
    Anchors = anchors;
    Components = components;
    Returns = returns;
    Forward = forward;
    ResidueNodes = residueNodes;
    ResidueEdgeCount = residueEdges;
  }

  /// <summary>The rule by which the entry was chosen.</summary>
  public EntryRule Rule { get; }

  /// <summary>The resolved entry node.</summary>
  public NodeId Entry { get; }

  /// <summary>The anchor nodes.</summary>
  public ImmutableArray<NodeId> Anchors { get; }

  /// <summary>
  /// The components, each a list of nodes; a component with more than one node is cyclic.
  /// </summary>
  public ImmutableArray<ImmutableArray<NodeId>> Components { get; }

  /// <summary>The natural returns, split off from the acyclic remainder.</summary>
  public ImmutableArray<NaturalReturn> Returns { get; }

  /// <summary>The acyclic remainder once the returns are removed.</summary>
  public ImmutableArray<EdgeId> Forward { get; }

  /// <summary>The nodes of the irreducible residue; empty when the forward part is series-parallel.</summary>
  public ImmutableArray<NodeId> ResidueNodes { get; }

  /// <summary>The residue's edge count.</summary>
  public int ResidueEdgeCount { get; }

  /// <summary><c>true</c> when the acyclic part is series-parallel — then no residue exists.</summary>
  public bool IsSeriesParallel => ResidueNodes.IsEmpty;

  /// <summary>Whether the edge is one of the natural returns.</summary>
  public bool IsReturn(EdgeId e) => Returns.Any(r => r.Edge.Equals(e));

  /// <summary>Short description of the result.</summary>
  public string Describe() {
    var s = new System.Text.StringBuilder();
    // A missing entry is shown as "-" instead of throwing.
    s.Append("entry ").Append(Rule).Append(' ').Append(Entry?.Value ?? "-");
    s.Append("; anchors ").Append(string.Join(",", Anchors.Select(a => a.Value)));
    // Counts go through Inv.S for a culture-independent rendering; components of more than one
    // node are counted as cyclic.
    s.Append("; components ").Append(Inv.S(Components.Length)).Append(" (")
      .Append(Inv.S(Components.Count(c => c.Length > 1))).Append(" cyclic)");
    // Each return reads edge:source>header, the header being the node the edge returns to.
    s.Append("; returns ").Append(string.Join(",", Returns.Select(r => r.Edge.Value + ":" + r.Source.Value + ">" + r.Header.Value)));
    s.Append("; irreducible ");
    // An empty node list here means the forward part is series-parallel; the edge count is still
    // printed.
    s.Append("; residue nodes ").Append(string.Join(",", ResidueNodes.Select(n => n.Value))).Append(", edges ").Append(Inv.S(ResidueEdgeCount));
    return s.ToString();
  }
}
