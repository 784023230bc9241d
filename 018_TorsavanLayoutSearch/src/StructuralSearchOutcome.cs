using System.Collections.Immutable;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Model;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;
using Torsavan.Layout.Validation;

namespace Torsavan.Layout.Search;

/// <summary>One usable rectangle's row in the report: its status, detail, work, inner outcome, keys and
/// slide imbalance, printed as one line.</summary>
public sealed record UsableRectangleRow(UsableRectangle Rectangle,
                                        UsableRectangleStatus Status, string Detail,
                                        long Work,
                                        StructuralSearchOutcome? InnerOutcome,
                                        TotalKey InnerKey, TotalKey EffectiveKey,
                                        Dyadic? SlideImbalance)
{
    public SealFigures? Seal { get; init; }

    /// <summary>
    /// Format tag for the inner run report; changing it alters the recorded text.
    /// </summary>
    public const string InnerReport = "inner-run-report/1";

    public StructuralLayoutResult? Inner { get; init; }

    public int? InnerBandRank { get; init; }

    public override string ToString()
    {
        // Segments are appended in a fixed order: inner outcome, work, slide imbalance, seal,
        // detail. Zero work, null values and an empty detail drop their segment, so a bare row
        // prints as "text: status".
        return Rectangle.Text + ": " + Status
               + (InnerOutcome is { } outcome ? " (inner " + outcome + ")" : "")
               + (Work > 0 ? ", work " + Work.ToString(System.Globalization.CultureInfo.InvariantCulture) : "")
               + (SlideImbalance is { } imbalance ? ", slide imbalance " + imbalance.ToFractionString() : "")
               + (Seal is { } seal ? "; " + seal : "") + (Detail.Length > 0 ? "; " + Detail : "");
    }
}

/// <summary>The per-rectangle realisation of one usable-area discovery: the rows, which one is chosen,
/// the work counts and the detail line.</summary>
public sealed record UsableAreaRecord(UsableAreaDiscovery Discovery,
                                      ImmutableArray<UsableRectangleRow> Rows,
                                      int? Chosen, TotalKey ChosenKey, TotalKey ChosenInnerKey,
                                      long DiscoveryWork, long ReportWork, long RecountWork,
                                      long BoundWork, long RunWork, long Allowance,
                                      string Line)
{
    /// <summary>
    /// Zero until WithInside records the inside search; it is set through that method, not the
    /// constructor.
    /// </summary>
    public long InsideWork { get; init; }

    /// <summary>This record with the inside rectangle search's work recorded and the detail line
    /// gaining the inside clause.</summary>
    public UsableAreaRecord WithInside(long work, long left) => this with
    {
        InsideWork = work,
        Line = Line + "; inside-rectangle/1 after the runs: work "
               + work.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", left "
               + left.ToString(System.Globalization.CultureInfo.InvariantCulture),
    };
}
