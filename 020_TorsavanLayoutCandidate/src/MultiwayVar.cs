using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Candidate;

/// <summary>A variable of the multiway rows: a node's flow or cross coordinate, a tree's bus
/// (flow) or spine (cross) line, or the flow or cross coordinate of a member's junction on its
/// tree. Flow, bus and flow junctions live on the flow axis; the rest on the cross axis.</summary>
internal readonly record struct MultiwayVar(MultiwayVarKind Kind, NodeId Node, string Tree, EdgeId Edge)
{
    public bool OnFlow => Kind is MultiwayVarKind.Flow or MultiwayVarKind.Bus or MultiwayVarKind.JunctionFlow;

    public static MultiwayVar Flow(NodeId node) => new(MultiwayVarKind.Flow, node, null, null);

    public static MultiwayVar Cross(NodeId node) => new(MultiwayVarKind.Cross, node, null, null);

    public static MultiwayVar Bus(string tree) => new(MultiwayVarKind.Bus, null, tree, null);

    public static MultiwayVar Spine(string tree) => new(MultiwayVarKind.Spine, null, tree, null);

    public static MultiwayVar JunctionFlow(string tree, EdgeId edge) => new(MultiwayVarKind.JunctionFlow, null, tree, edge);

    public static MultiwayVar JunctionCross(string tree, EdgeId edge) => new(MultiwayVarKind.JunctionCross, null, tree, edge);
}
