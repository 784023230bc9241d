using System.Collections.Immutable;

namespace Torsavan.Layout.Validation;

/// <summary>Approved instance of a drawn target identified by edge, node, side and label.</summary>
/// <param name="EdgeId">Edge identity.</param>
/// <param name="NodeId">Source-node identity.</param>
/// <param name="Side">Output side.</param>
/// <param name="Label">Drawn target label.</param>
public sealed record DrawnForkTarget(string EdgeId, string NodeId, string Side, string Label);

/// <summary>Plain rectangle and immutable owner identities for shared label text.</summary>
/// <param name="X">Left coordinate.</param>
/// <param name="Y">Top coordinate.</param>
/// <param name="Width">Rectangle width.</param>
/// <param name="Height">Rectangle height.</param>
/// <param name="Owners">Opaque stable IDs retained by identity.</param>
public sealed record DrawnSharedLabel(float X, float Y, float Width, float Height, ImmutableArray<string> Owners);
