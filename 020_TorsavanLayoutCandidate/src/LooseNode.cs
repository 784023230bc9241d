using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Candidate;

/// <summary>A node with its shape kind and a hint of where it might be placed.</summary>
public sealed record LooseNode(NodeId Id, ShapeKind Kind, Pt<Slide> Hint);
