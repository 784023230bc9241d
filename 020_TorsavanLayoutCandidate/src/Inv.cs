using System.Globalization;

namespace Torsavan.Layout.Candidate;

/// <summary>Invariant (culture-independent) number formatting for the relational fingerprint. The
/// candidate fingerprint is byte-identical for everyone or it is equal for no one; interpolating an
/// integer under a German culture emits a period-grouped string that differs host to host. Every
/// number in a replay-critical string goes through <see cref="S"/>.</summary>
internal static class Inv
{
    /// <summary>The integer as invariant-culture text — the body every locale formats the same.</summary>
    public static string S(long v) => v.ToString(CultureInfo.InvariantCulture);
}
