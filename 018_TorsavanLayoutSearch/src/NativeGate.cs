/*
 * Records a text gate's outcome (text, certified and missing counts, failed names, per-node
 * readings) and derives a pass flag and summary line.
 */
using System.Collections.Generic;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Search;

public sealed record NativeGate(
    int Texts,
    int Certified,
    int Missing,
    IReadOnlyList<string> Failed,
    IReadOnlyDictionary<string, (int Certified, Dyadic Height)> NodeReadings)
{
    /// <summary>
    /// Passes exactly when certified equals texts; Missing and Failed are not consulted.
    /// </summary>
    public bool Passed => Certified == Texts;

    public override string ToString() =>
        $"text gate: {Certified} of {Texts} certified, {Missing} missing"
        + (Failed.Count > 0 ? $", failed {string.Join(", ", Failed)}" : "");
}
