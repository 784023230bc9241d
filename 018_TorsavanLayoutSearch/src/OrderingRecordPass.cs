namespace Torsavan.Layout.Search;

/// <summary>
/// One validation pass over an admitted ordering record.
/// </summary>
/// <param name="Written">Whether the pass wrote its result.</param>
/// <param name="ValidationWork">Evaluations spent by the pass.</param>
/// <param name="Detail">Human-readable summary of the pass.</param>
public sealed record OrderingRecordPass(bool Written, long ValidationWork, string Detail);
