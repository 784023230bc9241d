using System.Collections.Immutable;

namespace Torsavan.Layout.Validation;

/// <summary>A drawn node: which node, and its float grid box + font size, with optional margins and icon.</summary>
public sealed record DrawnNode(string Id, float X, float Y, float Width, float Height,
                               float FontPt, long? LineCount)
{
    /// <summary>
    /// Optional; null means no margins were drawn. The four floats are unnamed, so their order
    /// (which side each one gives) comes from the code that fills them, not from this record.
    /// </summary>
    public (float, float, float, float)? Margins { get; init; }

    /// <summary>
    /// Optional; null means the node has no icon. The five floats are unnamed, and their meaning
    /// and order come from whoever builds the record.
    /// </summary>
    public (float, float, float, float, float)? Icon { get; init; }
}

/// <summary>A drawn sequence lane: grid box + (optional) header band.</summary>
public sealed record DrawnLane(string Id, float X, float Y, float Width, float Height,
                               (float X, float Y, float Width, float Height)? HeaderBand,
                               float? HeaderFontPt);

/// <summary>A drawn edge route: its endpoint node ids/sides and its points.</summary>
public sealed record DrawnRoute(string EdgeId, string FromNode, string FromSide,
                                string ToNode, string ToSide,
                                ImmutableArray<(float X, float Y)> Points);

/// <summary>A drawn edge label free-box: its grid box + font size.</summary>
public sealed record DrawnLabel(string EdgeId, float X, float Y, float Width, float Height,
                                float FontPt);

/// <summary>A drawn junction marker (grid cell + who it pairs).</summary>
public sealed record DrawnJunction(string JunctionId, float X, float Y, string Member, string BranchSide);
