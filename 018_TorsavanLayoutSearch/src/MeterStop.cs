/*
 * Names three ways a meter can stop: Quota, Total, Cancelled.
 */
namespace Torsavan.Layout.Search;

public enum MeterStop
{
    Quota,
    Total,
    Cancelled
}
