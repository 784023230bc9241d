/*
 * Selects whether search runs exhaustively or over a neighbourhood.
 */
namespace Torsavan.Layout.Search;

public enum SearchMode
{
    Exhaustive,
    Neighbourhood
}
