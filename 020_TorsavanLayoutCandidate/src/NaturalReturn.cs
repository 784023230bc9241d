using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// An edge closing a cycle — a natural return. The structural analysis splits such edges off from an acyclic
/// remainder; <paramref name="Edge"/> runs from <paramref name="Source"/> back to the cycle's
/// <paramref name="Header"/>.
/// </summary>
public sealed record NaturalReturn(EdgeId Edge, NodeId Source, NodeId Header);
