namespace Torsavan.Layout.Measurement;

/// A host projection: answers a host call with a predicted placement.
public interface IHostProjection
{
    /// <summary>
    /// Name identifying this projection.
    /// </summary>
    string Name { get; }
    /// <summary>
    /// Returns the placement this projection predicts for the host call.
    /// </summary>
    HostPlacement Predict(HostCall call);
}
