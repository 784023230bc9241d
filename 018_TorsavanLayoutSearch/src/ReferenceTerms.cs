using System.Globalization;

namespace Torsavan.Layout.Search;

/// <summary>
/// How a candidate's drawing relates its terms to the reference drawing, for the human reading
/// the statement.
/// </summary>
internal readonly record struct ReferenceTerms(
    int Crossings,
    bool Backwards,
    int StartsOff,
    int Steps,
    int Against,
    int Turned,
    int Turns,
    long Bends,
    double Displacement,
    int OverMinimum,
    int UnderFourteen)
{
    /// <summary>
    /// One line, ready to print: <c>2 crossing(s), 18 bends, 21 against the reading, 46.6 pt from
    /// the reference, reads against the direction, 1 turned</c>. The crossing, direction, start-side
    /// and turned clauses appear only when they apply.
    /// </summary>
    public string Text =>
        (Crossings > 0 ? Crossings.ToString(CultureInfo.InvariantCulture) + " crossing(s), " : "")
        + Bends.ToString(CultureInfo.InvariantCulture) + " bends, "
        + Against.ToString(CultureInfo.InvariantCulture) + " against the reading, "
        + Displacement.ToString("0.#", CultureInfo.InvariantCulture) + " pt from the reference"
        + (Backwards ? ", reads against the direction" : "")
        + (StartsOff > 0 ? ", " + StartsOff.ToString(CultureInfo.InvariantCulture) + " source(s) off the start side" : "")
        + (Turned > 0 ? ", " + Turned.ToString(CultureInfo.InvariantCulture) + " turned" : "");
}
