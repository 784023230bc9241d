namespace Torsavan.Product.Views.Infrastructure;

/// <summary>
/// Implemented by host components to state whether their window stays DPI virtualized.
/// </summary>
public interface IDpiAwarenessPreference
{
    /// <summary>
    /// True means the host window keeps DPI virtualization in place.
    /// </summary>
    bool StaysDpiVirtualized { get; }
}
