using System.Collections.Generic;

namespace Torsavan.Layout.Host;

/// <summary>
/// Width/height records for one font-pt rung: the unwrapped fit and the
/// fits for each wrapped line layout.
/// </summary>
public sealed record HostRung(
    float FontPt,
    HostLineFit NoWrap,
    IReadOnlyList<HostLineFit> Lines);

/// <summary>
/// One measured line layout within a rung; as a record, fits with equal fields compare equal.
/// </summary>
public sealed record HostLineFit(
    float Width,
    int LineCount,
    float LongestLine,
    float BlockHeight,
    bool BreaksWord);
