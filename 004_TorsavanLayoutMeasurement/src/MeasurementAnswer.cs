namespace Torsavan.Layout.Measurement;

/// <summary>
/// The answer to one query: a bound observation and its verdict, or nothing.
/// Nothing is an answer, not a failure — a layout that asks on is still a
/// layout — and the query still lands in missingEvents (spec 9.4.1).
/// </summary>
public sealed record MeasurementAnswer(
    MeasurementQuery Query, string? ObservationId, Verdict? Verdict)
{
    /// <summary>
    /// Missing is decided by the observation id alone; a bound answer always carries one.
    /// </summary>
    public bool Missing => ObservationId is null;

    /// <summary>
    /// The verdict prints empty when absent, so this text is for reading, not for parsing.
    /// </summary>
    public override string ToString() => Query.Kind + " " + Query.Key + ": " +
        (Missing ? "MissingMeasurement" : ObservationId + " " + Verdict?.ToString());
}
