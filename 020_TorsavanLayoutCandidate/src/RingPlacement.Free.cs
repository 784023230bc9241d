using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using Torsavan.Layout;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;

namespace Torsavan.Layout.Candidate;

/// <summary>A maximal run of same-kind ring steps: its ways across the gutter, the rows each
/// way spans, and the signed flow direction along it.</summary>
internal record struct FreeRunWay(
    bool Vertical, int Sign, int First, int Count, int Rows)
{
    /// <summary>
    /// Vertical runs with positive sign flow top to bottom (down the rows), horizontal ones left to
    /// right; FlowEnd is always the side opposite FlowStart.
    /// </summary>
    public Side FlowStart => Vertical ? (Sign > 0 ? Side.Top : Side.Bottom) : (Sign > 0 ? Side.Left : Side.Right);
    public Side FlowEnd => Vertical ? (Sign > 0 ? Side.Bottom : Side.Top) : (Sign > 0 ? Side.Right : Side.Left);

    /// <summary>
    /// Only upward vertical runs count as going with the flow.
    /// </summary>
    public bool WithFlow => Vertical && Sign > 0;

    /// <summary>The local way's row, from the top.</summary>
    public int Row(int local) => Sign > 0 ? local : Rows - 1 - local;
}
