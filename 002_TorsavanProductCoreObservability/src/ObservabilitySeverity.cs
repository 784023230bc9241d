/*
 * Lists five severity levels in ascending numeric order, Debug 0 to Critical 4.
 */
namespace Torsavan.Product.Core.Observability;

public enum ObservabilitySeverity
{
    Debug,
    Information,
    Warning,
    Error,
    Critical,
}
