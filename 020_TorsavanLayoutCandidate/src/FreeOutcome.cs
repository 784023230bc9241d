/*
 * Holds one candidate result of a free pass and the flags its comparison reads. Refuse builds a
 * refusal with no drawing or record. Drawn builds a drawn result from a drawing and whichever
 * flags are given, leaving the rest false, zero or null. Nudged derives a moved copy that keeps
 * Record, the init-only flags, StraightOnTrunk and SideStepped; Snakes, Fill, CommonFits, CutShort
 * and Room start at their defaults on the copy.
 */
using System.Collections.Immutable;
using Torsavan.Layout.Optimizer;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// Every outcome this pass can return, refusals included. A
/// refusal carries its own name and detail; a drawn outcome
/// carries its drawing, its record, its bends, length and cost.
/// </summary>
public sealed partial class FreeOutcome
{
    FreeOutcome(string? refusal, string detail, MaterializedDrawing? drawing, FreeRecord? record,
                int bends, double length, long cost)
    {
        Refusal = refusal;
        Detail = detail;
        Drawing = drawing;
        Record = record;
        Bends = bends;
        RouteLength = length;
        Cost = cost;
    }

    public string? Refusal { get; }
    public string Detail { get; }
    public MaterializedDrawing? Drawing { get; }
    public FreeRecord? Record { get; }
    public int Bends { get; }
    public double RouteLength { get; }
    public long Cost { get; }

    public bool StraightOnTrunk { get; internal set; }

    public bool SideStepped { get; internal set; }

    /// <summary>
    /// A cost of long.MaxValue means a refusal loses the final cost step to any drawn outcome of
    /// lower cost. With no drawing, CompareReading and CompareRoom return 0 for it.
    /// </summary>
    internal static FreeOutcome Refuse(string name, string detail)
        => new(name, detail, null, null, 0, 0d, long.MaxValue);

    /// <summary>
    /// The same outcome with a moved drawing: its cost is adjusted
    /// by the bends and length it saved, and the moves are added to
    /// the detail.
    /// </summary>
    public FreeOutcome Nudged(MaterializedDrawing drawing, int bends, double length, string moves)
    {
        ArgumentNullException.ThrowIfNull(drawing);
        // Each bend saved lowers the cost by 40 × 4096 = 163840, and each unit of length saved
        // lowers it by 4096, rounded. For example, going from 5 to 3 bends and from 100 to 98.5
        // length subtracts 327680 + 6144, while added bends or length raise the cost.
        long cost = Cost - (Bends - bends) * 40L * 4096L
                         - (long)Math.Round((RouteLength - length) * 4096d);
        // Refusal stays null and the same record is passed on, so only the drawing, bends, length,
        // cost and detail differ from this outcome.
        return new FreeOutcome(null, Detail + "; " + moves, drawing, Record, bends, length, cost)
        {
            SameDirection = SameDirection,
            OneWay = OneWay,
            Against = Against,
            StrictReading = StrictReading,
            BendsFirst = BendsFirst,
            Kinds = Kinds,
            Mirrored = Mirrored,
            StackedAgainst = StackedAgainst,
            ReadsAgainst = ReadsAgainst,
            StartsOff = StartsOff,
            StepsBack = StepsBack,
            WrapsBack = WrapsBack,
            RunOrder = RunOrder,
            RunWraps = RunWraps,
            StraightTurns = StraightTurns,
            StraightOnTrunk = StraightOnTrunk,
            SideStepped = SideStepped,
            FoldsBack = FoldsBack,
        };
    }

    /// <summary>
    /// Left at their defaults, Kinds stays null, so CompareForm falls back to SameDirection, and
    /// RunOrder and RunWraps stay off, so CompareReading skips StepsBack and WrapsBack.
    /// </summary>
    internal static FreeOutcome Drawn(MaterializedDrawing drawing, FreeRecord record, int bends, double length,
                                      long cost, string detail, bool sameDirection = false, bool oneWay = false,
                                      int against = 0, bool strictReading = false, bool bendsFirst = false,
                                      (int Lefts, int Rights, double Worst)? kinds = null, bool mirrored = false,
                                      bool stackedAgainst = false, bool readsAgainst = false, int startsOff = 0,
                                      bool stepsBack = false, int wrapsBack = 0, bool runOrder = false,
                                      bool runWraps = false, bool straightTurns = false, bool foldsBack = false)
        => new(null, detail, drawing, record, bends, length, cost)
        {
            FoldsBack = foldsBack,
            SameDirection = sameDirection,
            OneWay = oneWay,
            Against = against,
            StrictReading = strictReading,
            BendsFirst = bendsFirst,
            Kinds = kinds,
            Mirrored = mirrored,
            StackedAgainst = stackedAgainst,
            ReadsAgainst = readsAgainst,
            StartsOff = startsOff,
            StepsBack = stepsBack,
            WrapsBack = wrapsBack,
            RunOrder = runOrder,
            RunWraps = runWraps,
            StraightTurns = straightTurns,
        };

    public override string ToString()
        => Refusal is not null ? Refusal + ": " + Detail : "Drawn: " + Detail;

    public bool SameDirection { get; private init; }
    public bool OneWay { get; private init; }
    public int Against { get; private init; }
    public bool StrictReading { get; private init; }
    public bool Mirrored { get; private init; }
    public bool StackedAgainst { get; private init; }
    public bool ReadsAgainst { get; private init; }
    /// <summary>
    /// In CompareReading, once ReadsAgainst ties, the lower StartsOff wins.
    /// </summary>
    public int StartsOff { get; private init; }

    /// <summary>
    /// When the form ties, fewer bends decide before the cost.
    /// </summary>
    public bool BendsFirst { get; private init; }
    /// <summary>
    /// Only when both outcomes carry Kinds does CompareForm hand the turns to
    /// PlacementRules.CompareTurns, passing this side's Worst; otherwise SameDirection decides
    /// within the bends cap.
    /// </summary>
    public (int Lefts, int Rights, double Worst)? Kinds { get; private init; }
}
