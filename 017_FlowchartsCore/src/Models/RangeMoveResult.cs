/*
 * Names three results: NotMoved is 0 and the default, Moved is 1, and MovedPartly is set to 3, so
 * no member has the value 2.
 */
namespace Flowcharts.Core.Models;

public enum RangeMoveResult
{
    NotMoved,
    Moved,
    MovedPartly = 3
}
