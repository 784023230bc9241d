namespace Torsavan.Layout.Candidate;

/// <summary>
/// Marks when the room's ruling actually moves a decision, and
/// keeps the best of the outcomes it was noted for, by reading and
/// then by plain cost.
/// </summary>
internal sealed class RoomTrace
{
    /// <summary>
    /// Once set it stays set for the life of the trace.
    /// </summary>
    public bool Decided { get; private set; }
    public FreeOutcome? Plain { get; private set; }

    public void Decide(FreeOutcome a, FreeOutcome b)
    {
        Decided = true;
        Note(a);
        Note(b);
    }

    void Note(FreeOutcome o)
    {
        // Keeps the better by reading, then by plain order; ties keep the earlier outcome.
        if (Plain is null || o.CompareReading(Plain) < 0
                          || (o.CompareReading(Plain) == 0 && o.ComparePlain(Plain) < 0))
            Plain = o;
    }
}
