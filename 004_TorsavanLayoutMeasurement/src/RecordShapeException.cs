namespace Torsavan.Layout.Measurement;

/// <summary>
/// A shape the record contract forbids: a member that is missing, a value of
/// the wrong kind, an element past the end of an array.
/// </summary>
public sealed class RecordShapeException : Exception
{
    /// <summary>
    /// Carries only the text detail and no inner exception, so a violation is reported by its
    /// message alone.
    /// </summary>
    public RecordShapeException(string detail)
        : base(detail)
    {
    }
}
