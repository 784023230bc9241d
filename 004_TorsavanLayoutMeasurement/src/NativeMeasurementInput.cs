/*
 * Two immutable records carry measurement inputs: one with text, font, margins, rotation and a
 * placement box, the other with text, font, floor and probe sizes plus paragraph, break and level
 * counts.
 */
using System.Collections.Generic;

namespace Torsavan.Layout.Measurement;

public sealed record NativeFinalInput(
    string Text, string Role, string FaceRequested, string FaceExpected, Exact SizePt,
    bool Bold, bool Italic, int Preset, IReadOnlyList<long> Adjustments,
    Exact MarginLeft, Exact MarginRight, Exact MarginTop, Exact MarginBottom,
    string Orientation, int RotationDeg, bool Wrap, Exact Left, Exact Top, Exact Width, Exact Height);

public sealed record NativeNeedInput(
    string Text, Exact SizePt, bool Bold, bool Italic, int Preset,
    Exact FloorWidth, Exact FloorHeight, Exact ProbeHeight,
    int Paragraphs, int BreakOpportunities, int Level)
{
    /// <summary>
    /// Rule is not a positional parameter, so callers can set it only with an initializer;
    /// otherwise it keeps this default, and record equality still compares it.
    /// </summary>
    public string Rule { get; init; } = "bisect-widest-word-to-authored/1";
}
