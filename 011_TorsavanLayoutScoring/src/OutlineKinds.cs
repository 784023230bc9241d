namespace Torsavan.Layout.Scoring;

/// <summary>
/// Membership access to the outline-kind family table:
/// the Document, Data and MagneticDisk classes carried by the process decision and, under the
/// family's port contract, their four side midpoints and their text rectangles.
/// </summary>
public static class OutlineKinds
{
    /// <summary>The family table's version, lower-cased as in the table (<c>document-data-disk/1</c>).</summary>
    public const string Version = "document-data-disk/1";

    /// <summary>The port contract's version (<c>outline-port/inward-eighth/1</c>).</summary>
    public const string PortContract = "outline-port/inward-eighth/1";

    /// <summary>The canonical drawing-1 binding: the three elective classes and the family's one carrier and port contract, under the outline-table digest.</summary>
    public static string Binding { get; } =
        $"{Version} (node kinds 4 Document, 5 Data and 17 MagneticDisk admitted, each its own 7:4 class carrier, drawn as its preset outline with its text rectangle and attached at its four side midpoints under {PortContract}; preset-outline-table/1 sha256:{Torsavan.Layout.Solver.PresetOutlineTable.Sha256})";

    /// <summary>Whether the preset outline table describes the kind.</summary>
    public static bool IsOutlineKind(string kind) => Torsavan.Layout.Solver.PresetOutlineTable.Describes(kind);
}
