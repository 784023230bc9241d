namespace Torsavan.Layout.Scoring;

/// <summary>
/// Membership access to the preset-kind family table: the preset kinds that the process
/// decision carries, and their binding.
/// </summary>
public static class PresetKinds
{
    /// <summary>The family table's version, lower-cased as in the table (INV-21-2a).</summary>
    public const string Version = "preset-kinds/2";

    /// <summary>The canonical drawing-1 binding: the admitted kinds, their ports and text rectangles, under the kinds-table digest.</summary>
    public static string Binding { get; } =
        $"{Version} (over {OutlineKinds.Binding}; node kinds 6, 10, 11, 14, 15, 16, 20, 21, 22 and 23 admitted, attached at their four box side midpoints, and 12, 13, 18 and 19, each with its inside ports on its outline under {OutlineKinds.PortContract} and PunchedTape's punched-tape/half-stroke-allowance: inside the outline only within 3/4 of the port's centreline, over the wave's stretch h/10 sqrt(8 s/w - 16 s^2/w^2) at s = 3/4; each its own 7:4 class carrier taking its text through its preset text rectangle; preset-kinds-table/2 sha256:{Torsavan.Layout.Solver.PresetKindsTable.Sha256})";

    /// <summary>Whether the family table defines the kind.</summary>
    public static bool IsPresetKind(string kind) => Torsavan.Layout.Solver.PresetKindsTable.Describes(kind);

    /// <summary>Whether the reading is the canonical binding.</summary>
    public static bool Admits(string kindReading) =>
        string.Equals(kindReading, Binding, StringComparison.Ordinal);

    /// <summary>The stable identity text: the outline-kind binding when the reading is the canonical binding and no node is of a preset kind, otherwise the reading itself.</summary>
    internal static string IdentityText(string kindReading, ScoringRequest request) =>
        Admits(kindReading) && !request.Nodes.Values.Any(n => IsPresetKind(n.Kind))
            ? OutlineKinds.Binding
            : kindReading;
}
