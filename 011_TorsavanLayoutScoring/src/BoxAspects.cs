using System.Collections.Immutable;
using System.Globalization;

namespace Torsavan.Layout.Scoring;

/// <summary>
/// The box-aspect convention (`box-aspect/1`), written once. Under any box-shape convention, the drawing-wide
/// aspect of box(k) enters measurement exactly as f(k) = k/4 did: every box-like node's drawn box is
/// (p*k/4, q*k/4) with (p, q) the one proportion chosen for the drawing.
/// </summary>
public static class BoxAspects
{
    /// <summary>The identity this convention travels under in every convention text and bound record.</summary>
    public const string Version = "box-aspect/1";

    /// <summary>
    /// What the proportion's span means, stated once: `box-aspect/1` preferring numerators above 2, ordered
    /// (7, 4) < (3, 1), every measured box-like node of a drawing sharing the one chosen proportion.
    /// </summary>
    public const string Binding = "box-aspect/1 (the box-like kinds, those at 7:4 under kind-ratio/1, take one proportion per drawing: 7:4 or 3:1, "
        + "every box-like node box(k) = (p k / 4, q k / 4) of the same one; 7:4 the default, a flatter one tried at the request's own size "
        + "before any shrink; decisions keep 63:32)";

    /// <summary>The default proportion, the preference order's head.</summary>
    public static (int P, int Q) Default { get; } = (7, 4);

    /// <summary>Every admitted proportion in preference order, the default first.</summary>
    public static ImmutableArray<(int P, int Q)> All { get; } = [Default, (3, 1)];

    /// <summary>A proportion's text for a convention record: numerator, then denominator, `7:4` or `3:1`.</summary>
    public static string Text((int P, int Q) aspect)
        => aspect.P.ToString(CultureInfo.InvariantCulture) + ":" + aspect.Q.ToString(CultureInfo.InvariantCulture);
}
