namespace Torsavan.Layout.Measurement;

/// Meter injected into the measurement boundary.
public interface IMeasurementMeter
{
    /// <summary>
    /// Charges a number of work units for measurement work.
    /// </summary>
    void Charge(long units);
}
