/*
 * Selects a move set, either Single or Compound, by value.
 */
namespace Torsavan.Layout.Search;

public enum MoveSet
{
    Single,
    Compound
}
