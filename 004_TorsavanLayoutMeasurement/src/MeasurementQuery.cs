/*
 * Declares an abstract query record whose subclasses supply a kind, key, text and canonical value.
 */
namespace Torsavan.Layout.Measurement;

public abstract record MeasurementQuery
{
    public abstract string Kind { get; }
    public abstract string Key { get; }
    public abstract string Text { get; }

    /// <summary>The canonical emission.</summary>
    public abstract CanonValue ToCanon();
}
