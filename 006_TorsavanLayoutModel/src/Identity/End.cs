/*
 * The two ends, From and To, stored as a byte.
 */
namespace Torsavan.Layout.Model.Identity;

public enum End : byte
{
    From,
    To,
}
