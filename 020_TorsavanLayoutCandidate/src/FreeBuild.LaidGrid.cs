using System.Text.Json;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

internal sealed partial class FreeBuild
{
    /// <summary>
    ///     One laid grid: the tape, the sides, the trunk and join orders, the grid cells and lanes,
    ///     the label boxes, the fork and bank paths, and the failure markers of one layout.
    /// </summary>
    private sealed record LaidGrid(
        List<(long X, long Y)> Tape,
        Side[] From,
        Side[] To,
        int[] TrunkLead,
        List<int>[] JoinOrder,
        long[] Xs,
        long[] Ys,
        int[][] NearX,
        int[][] NearY,
        bool[] Blocked,
        int[] Owner,
        int[] Gate,
        bool[] HFree,
        bool[] VFree,
        bool[] HUsed,
        bool[] VUsed,
        (long ALow, long AHigh, long BLow, long BHigh)?[] LabelBox,
        int LabelFail,
        int[] SpineAt,
        int JoinFail,
        List<int>[] JoinAssigned,
        List<(long X, long Y)>[] ForkPath,
        List<int>[] ForkOrder,
        int ForkFail,
        string ForkWhy,
        List<(long X, long Y)>[] BankPath,
        List<int>[] BankOrder,
        (bool ColumnRow, int Lane, int A, int B)? LaneBusNeed,
        int[] TreeReach);

    /// <summary>
    ///     One rip-up state.
    /// </summary>
    private sealed partial record RipState(int[] Front, int[] First, int[] Freed, Side[] From, Side[] To);

    /// <summary>
    ///     The exact identity of one pre-walk, used as a memo key.
    /// </summary>
    internal sealed partial record MemoSides;
}
