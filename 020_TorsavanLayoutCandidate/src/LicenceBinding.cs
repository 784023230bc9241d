namespace Torsavan.Layout.Candidate;

/// <summary>
/// Which licence freeze a saved candidate's scalars were computed under.
/// </summary>
public sealed record LicenceBinding(string SizeConvention, string Snapshot);
