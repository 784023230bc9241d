using System.Collections.Immutable;

namespace Torsavan.Layout.Scoring;

/// <summary>The format-owned input the line-fit measure takes for one laid-out block.</summary>
public sealed record LineFitInput
{
    /// <summary>The block's laid-out width in base units.</summary>
    public required float Width { get; init; }

    /// <summary>The number of wrapped lines.</summary>
    public required int LineCount { get; init; }

    /// <summary>The advance of the widest line.</summary>
    public required float LongestLine { get; init; }

    /// <summary>The block's content height.</summary>
    public required float BlockHeight { get; init; }

    /// <summary>Whether the fit broke a word.</summary>
    public bool BreaksWord { get; init; }
}
