using Torsavan.Layout.Candidate;

namespace Torsavan.Layout.Search;

/// <summary>
/// What a witness paid on the search's budget clock, as the charge records it in order and how
/// many the record carries in a row.
/// </summary>
internal sealed class ChargeTape : IChargeRecorder
{
    public const int MaxRuns = 1 << 20;

    private readonly List<(long Count, long Amount)> _runs = [];

    /// <summary>
    /// The runs in charge order as a borrow of the record's own list: coalescing edits the last
    /// run in place, so enumeration answers what the record charged at the moment of the call.
    /// </summary>
    public ReadOnlySpan<(long Count, long Amount)> Runs
        => System.Runtime.InteropServices.CollectionsMarshal.AsSpan(_runs);

    /// <summary>
    /// Whether the runs hold their record's whole sequence; a record over the bound gives up its
    /// runs and stays incomplete.
    /// </summary>
    public bool Complete { get; private set; } = true;

    public void Charged(long units)
    {
        if (!Complete)
        {
            return;
        }

        // A charge equal to the last run's amount extends that run and never counts against the
        // bound.
        if (_runs.Count > 0 && _runs[^1].Amount == units)
        {
            _runs[^1] = (_runs[^1].Count + 1, units);
            return;
        }

        // A new run past the bound empties the record and marks it incomplete; every later charge
        // is then ignored.
        if (_runs.Count == MaxRuns)
        {
            Complete = false;
            _runs.Clear();
            return;
        }

        _runs.Add((1, units));
    }
}
