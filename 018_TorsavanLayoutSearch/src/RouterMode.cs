/*
 * Router setting with three values: Off, Repair or Evidence.
 */
namespace Torsavan.Layout.Search;

public enum RouterMode
{
    Off,
    Repair,
    Evidence
}
