using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Scoring;

/// <summary>A box at a dyadic origin with a dyadic width and height.</summary>
internal sealed record SlideBox(Dyadic X, Dyadic Y, Dyadic Width, Dyadic Height);
