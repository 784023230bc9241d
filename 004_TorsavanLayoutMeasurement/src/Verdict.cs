using System.Collections.Immutable;

namespace Torsavan.Layout.Measurement;

/// <param name="Status">accept, reject or infeasible.</param>
/// <param name="Reasons">Why, by named predication -- never by raw number.</param>
public sealed record Verdict(ObservationStatus Status, ImmutableArray<string> Reasons)
{
    /// <summary>
    /// Status prints by enum name; empty Reasons print as "Status ()", and a default Reasons array
    /// throws inside string.Join.
    /// </summary>
    public override string ToString() => Status + " (" + string.Join("; ", Reasons) + ")";
}
