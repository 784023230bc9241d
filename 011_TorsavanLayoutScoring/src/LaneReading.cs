/*
 * Holds the binding records that layout scoring reports, each pairing a fixed rule sentence with
 * what was read under it. LaneReading carries the lane-reorientation/1 sentence, the effective
 * lanes and the one shared header band thickness. Its two factories fix whether anything was
 * derived, and Text turns that stored state into a single reading line. LooseBands exposes the
 * loose-bands/1 constants. LooseTwoBinding records, for loose-bands/2, the band each drawn
 * component used and an optional parallel-links marker. NodeIcon and IconLayout are plain value
 * records for an icon's setting and its placed geometry, with no logic beyond the Beside test.
 */
using System.Collections.Immutable;
using System.Linq;

using Torsavan.Layout.Model;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Scoring;

/// <summary>
/// The <c>lane-reorientation/1</c> binding and the effective lanes it reads: a slide whose
/// authored lanes run at right angles to the request's direction has them reoriented at read.
/// </summary>
public sealed class LaneReading {
    /// <summary>
    /// The rule text that both factories store unchanged; nothing in this class evaluates it. Per
    /// the sentence, a Left header whose measured line height is 70.1 needs 70.1 + 12 = 82.1,
    /// rounded up to the quarter point 82.25, which beats the native 80. Every headed lane then
    /// takes that single thickness.
    /// </summary>
    private const string BindingSentence = "lane-reorientation/1 (a coherent set of authored lanes whose orientation is not the requested axis is read as lanes on that axis, Horizontal for LeftRight and RightLeft, Vertical for TopDown and BottomUp, in authored order on the physical stacking axis, top to bottom for horizontal lanes and left to right for vertical lanes in every direction; every header moves to the flow-start side, Left for LeftRight, Right for RightLeft, Top for TopDown, Bottom for BottomUp, with its text, font and style; every headed lane has one band thickness, the greatest of the native 32 pt for Top and Bottom or 80 pt for Left and Right and each header's measured line height plus 8 pt across a Top or Bottom band or 12 pt across a Left or Right band, rounded up to the quarter point; the authored header side and headerBandPt are provenance only; a coherent set means one non-null orientation for every lane and one authored header side for every headed lane, that side an end of the authored lanes)";

    /// <summary>
    /// Stores its arguments as given and checks nothing: it does not require lanes to be empty when
    /// derived is false, or thickness to match the lanes. Bound and Of are the paths here that keep
    /// those pairings consistent, and both always pass BindingSentence.
    /// </summary>
    internal LaneReading(string binding, ImmutableArray<EffectiveLane> lanes,
        Dyadic? thickness, bool derived)
    {
        // Plain assignment into get-only properties, so a reading never changes after
        // construction.
        Binding = binding;
        Lanes = lanes;
        Thickness = thickness;
        Derived = derived;
    }

    /// <summary>The binding sentence.</summary>
    public string Binding { get; }

    /// <summary>True when the effective lanes were derived.</summary>
    public bool Derived { get; }

    /// <summary>The effective lanes, one per authored lane; empty unless the binding is derived.</summary>
    public ImmutableArray<EffectiveLane> Lanes { get; }

    /// <summary>
    /// The one band thickness every headed lane has; null when there is no header.
    /// </summary>
    public Dyadic? Thickness { get; }

    /// <summary>
    /// The reading sentence: the per-lane authored and effective orientation and header side,
    /// and the header band thickness.
    /// </summary>
    public string Text()
    {
        // A reading that was not derived returns fixed text and never touches Lanes or Thickness.
        // For Bound's output this loses nothing, since its lanes are empty and its thickness is
        // null.
        if (!Derived) return "lane-reorientation/1: bound, effective lanes not derived";
        // Each lane renders as its id, authored orientation/side, an optional authored band, then
        // "->", the effective orientation/side, and finally native and need. Lanes are joined with
        // "; ". A missing authored orientation or side, or a missing effective side, prints
        // "(none)". The native/need tail appears only when Native has a value, and it then reads
        // Need through .Value, so a lane with Native set must also carry Need or the call throws.
        string lanes = string.Join("; ", Lanes.Select(l =>
            $"{l.Id} {l.AuthoredOrientation ?? "(none)"}/{l.AuthoredSide ?? "(none)"}" +
            (l.AuthoredBand is { } b ? $" {b.ToFractionString()}" : "") +
            $" -> {l.Orientation}/{l.Side ?? "(none)"}" +
            (l.Native is { } n ? $", native {n.ToFractionString()}, need {l.Need!.Value.ToFractionString()}" : "")));
        // A derived reading with no thickness reports "; no header". With an empty lane list and a
        // thickness t, the whole result is "lane-reorientation/1: ; header band " followed by t's
        // fraction string, because string.Join over nothing yields an empty string.
        string band = Thickness is { } t ? "; header band " + t.ToFractionString() : "; no header";
        return "lane-reorientation/1: " + lanes + band;
    }

    /// <summary>
    /// Marks the binding as stated but not derived. It uses ImmutableArray.Empty rather than a
    /// default array, so callers can enumerate Lanes without hitting an uninitialised array.
    /// </summary>
    internal static LaneReading Bound() => new(BindingSentence,
        ImmutableArray<EffectiveLane>.Empty, null, derived: false);

    /// <summary>
    /// Marks the reading as derived and passes lanes and thickness through untouched. A null
    /// thickness here is the no-header case that Text reports.
    /// </summary>
    internal static LaneReading Of(ImmutableArray<EffectiveLane> lanes, Dyadic? thickness)
        => new(BindingSentence, lanes, thickness, derived: true);
}

/// <summary>
/// The <c>loose-bands/1</c> binding: a loose node, one with no laneId and a
/// loose.authoredTopLeft, is drawn outside every lane, in a band before the first lane or
/// after the last; its authored point is a hint, never a pin.
/// </summary>
public static class LooseBands
{
    /// <summary>
    /// Version and Binding are const, so their text is copied into any referencing assembly when
    /// that assembly is built. LaneGap is a get-only property instead, initialised once from the
    /// integer 8.
    /// </summary>
    public const string Version = "loose-bands/1";

    /// <summary>
    /// The rule statement for loose-bands/1, kept as text only. The 8 pt gap it names is the value
    /// LaneGap exposes, and Version repeats the sentence's leading token.
    /// </summary>
    public const string Binding = "loose-bands/1 (a node with laneId null and loose.authoredTopLeft {x, y} in slide points, in a request with lanes, is a loose node, drawn outside every lane in an outer band before the first lane or after the last; its authored point is a hint, never a pin; whole directed path components with at most one attachment, at a path end, to one in-lane node, in the band adjacent to that node's lane, the attached end on one straight link to its neighbour's facing side midpoint; unattached runs packed in authored order and centred in the largest free stretch of their band; a band as thick as its largest node or label cross size, the lane next to it ending 8 pt before its nodes, and the lanes filling the residual rectangle, centred lane by lane)";

    /// <summary>The gap between a band's nodes and the lane next to it, 8 pt.</summary>
    public static Dyadic LaneGap { get; } = Dyadic.FromInteger(8L);

    /// <summary>
    /// A public compile-time constant, copied into referencing code the same way as Version.
    /// </summary>
    public const int AssignmentCap = 4;
}

/// <summary>
/// The <c>loose-bands/2</c> binding: loose paths with several components on one neighbour,
/// into or out of it, and the bands each drawn component used.
/// </summary>
public sealed class LooseTwoBinding
{
    /// <summary>
    /// Parallel defaults to null, so Text omits the parallel-links marker unless a caller passes
    /// one. Bands is kept as given, with no check that its entries are 0 or 1.
    /// </summary>
    internal LooseTwoBinding(ImmutableArray<int> bands, string? parallel = null)
    {
        Bands = bands;
        Parallel = parallel;
    }

    /// <summary>The band (0 = Before, 1 = After) each component drawn used, in component order.</summary>
    public ImmutableArray<int> Bands { get; }

    /// <summary>Null unless the parallel-links reading applies.</summary>
    public string? Parallel { get; }

    /// <summary>
    /// The same sentence for every instance, independent of Bands and Parallel. Worked from the
    /// sentence: the run spacing is max(D + 8, 16), which is 16 for D = 6 and 18 for D = 10. The
    /// reach LT = max(14, ceil(D + 3/4)) is 14 for D = 6 (ceil 6.75 = 7) and 16 for D = 15. With k
    /// = 2 groups, hint gap h = 2 and digit t = 1, the run lands in gap (2 + 1) mod 3 = 0. With
    /// credit A = 10 and K = 3 assignments left, each assignment is funded floor(10 / 3) = 3.
    /// </summary>
    public string Binding => "loose-bands/2 (whole directed simple paths of loose nodes, each unattached"
        + " or attached by one unlabelled edge at a path end to one node of the first or last"
        + " lane, several components on one neighbour allowed, into or out of it, at most two"
        + " more than the bands the neighbour's lane is adjacent to and at most one"
        + " straight-only attachment a band; the neighbour's entries, exits,"
        + " returns and attachments take distinct sites in one joint allocation before placement,"
        + " with the attachment-aware SideDown target placement: inside R3c's Top option,"
        + " on a bound loose-bands/2 scene, the only forward entry of a lane node from a Process"
        + " source, never a decision branch, whose selected attachment reserves the standard side"
        + " R3c's SideDown leaves the source by leaves the source's other cross side, which must"
        + " be free, and one whose selected attachment leaves the standard side free but"
        + " reserves the source's flow-end side, the entry's straight place, leaves the standard"
        + " side; it runs into the target's Top, and the target takes a column of its own beyond"
        + " the source on the side it leaves by, its box D beyond the source's (its centre the"
        + " source's plus or minus both half widths and D, through the side-column mechanism);"
        + " R3c's standard SideDown side is the cross side opposite its facing side, and where"
        + " no column relation gives the facing side the target's free cross sides are taken in"
        + " order from the source's cross side its selected attachment leaves free, the side"
        + " away from the band that attachment faces, Left first only where the attachment"
        + " reserves neither cross side or both; departure side, target offset and SideDown"
        + " sign agree, every placement and site fixed before it is honoured and no target is"
        + " moved after the solve and the attachment-aware DownSide target placement: inside"
        + " R3c's DownSide options, on a bound loose-bands/2 scene whose selected attachment"
        + " reserves the target's Top, the entry's straight place, the only forward entry of a"
        + " lane node from a Process source, never a decision branch, drops from the source's"
        + " flow-end side, which must be free, and runs across into the target's free cross side"
        + " in R3c's order, and the target takes a column of its own beyond the source on the side"
        + " away from that entry, its entry side the terminal reach beyond the source's centre"
        + " line, LT = max(14, ceil(D + 3/4)), or for a labelled entry the larger of LT and"
        + " half the label's width plus D (the side-column mechanism with incoming-groups/2's"
        + " side-aligned reach); entry side, target offset and DownSide sign agree, every placement"
        + " and site fixed before it is honoured and no target is moved after the solve; an"
        + " attachment is straight from the neighbour's side facing its band (the loose end on"
        + " the neighbour's row), or bent once from the neighbour's flow-end or flow-start side"
        + " into the loose end's side facing the lanes, never from the far side, and an attachment"
        + " whose source is a decision is straight only; no labelled attachment, no parallel loose"
        + " edge, unfolded proposals only; a band is as thick as the largest stacking extent of its"
        + " members and in-band link labels, the lanes end 8 pt after a non-empty band and"
        + " leave a positive residual lane rectangle, every band box is centred on the band's"
        + " centre line; a departing bent attachment's loose end lies at least the neighbour's"
        + " half flow extent plus D + 3 from the neighbour's centre, an arriving one's at least"
        + " that half extent plus max(14, D + 3/4); a run's extent covers its members"
        + " and internal labels, and the runs of one neighbour in a band keep max(D + 8, 16)"
        + " between them in template order (flow-start, straight, flow-end); in each band the neighbour"
        + " groups (the runs of one neighbour, kept together) follow the slot's band order, consecutive groups"
        + " P then Q held by the fixed flow row"
        + " y(Q's neighbour) + Delta(first run of Q) + lo(first run of Q) - (y(P's neighbour)"
        + " + Delta(last run of P) + hi(last run of P)) >= max(D + 8, 16), added to the flow solve before"
        + " its first round, each Delta the least offset and each lo and hi the run's whole"
        + " extent, so every two attached runs of a band keep max(D + 8, 16) between them; after the solve, the"
        + " attached runs fixed, each unattached run takes the gap of its band its gap digit"
        + " gives it, from max(D + 8, 16) after the groups before it (or the body's start, 8"
        + " inside the lanes' flow ends less the header band) to max(D + 8, 16) before the groups"
        + " after it (or the body's end), the runs of one gap packed in their canonical order"
        + " max(D + 8, 16) apart and centred in the gap, and a gap too short for its runs"
        + " refuses that band order (OuterBandSpaceShortage, naming the gap); on the solved geometry, never moved,"
        + " every attachment segment's swept envelope (3/4 across, 3 across a terminal segment,"
        + " 3/4 caps) keeps D from every node but its own contact, 4 from every label and 8 from"
        + " every other route's envelope, an attachment segment against another neighbour's loose"
        + " box (D) or attachment (8) in its band held by generated flow rows in the chosen band order;"
        + " its construction limits: an unattached run takes a gap between consecutive neighbour"
        + " groups of its band or at an end of the body, never a place between two runs of"
        + " one neighbour, and the runs of one gap keep their canonical order; an attachment"
        + " nearer than D to a loose box, or than 8 to another attachment, of its own neighbour's"
        + " runs or of a neighbour's runs in the other band is refused (LooseAttachmentInkConflict), not generated as a row;"
        + " the D3 precedence of an attachment against a lane item is taken from the least"
        + " solution and not enumerated; attachment vectors run all straight first, then by bend"
        + " count, then lexicographically by template (straight, flow-end, flow-start), one charge a vector reached, and within each"
        + " vector the band orders: in each band with two"
        + " or more neighbour groups (a group the attached runs of one neighbour in the band, kept"
        + " together in template order, flow-start, straight, flow-end) a permutation of its"
        + " groups, one digit a group naming its place in the band's canonical sequence,"
        + " and then, in each band with k >= 1 groups, one gap digit for"
        + " each unattached run of the band in the runs' canonical order (by the planning-frame"
        + " hint flow coordinate of the first member, then its ordinal id), digit t putting the run in gap"
        + " (h + t) mod (k + 1), gap j the free interval after the first j groups of the chosen"
        + " order (gap 0 from the body's start, gap k to the body's end) and h the run's"
        + " hint gap, the number of the band's groups whose least hint flow coordinate lies"
        + " before the least of the run's members; band 0's digits first, each band's permutation"
        + " before its gap digits; the canonical first order by the least planning-frame"
        + " hint flow coordinate of each group's run members, ties by ordinal neighbour id,"
        + " with every gap digit 0, then lexicographic successors, the later digits advancing first (a band's"
        + " gap digits as an odometer, then its permutation by lexicographic permutation successors,"
        + " then the band before); a band with fewer than two groups has no"
        + " permutation digit, and an unattached run in a band without a group has one gap, the"
        + " band's whole body, and no digit, one charge an order reached; a slot's attachment vector and"
        + " then its band order break a tie of the complete existing key; band assignments run in canonical"
        + " order (components off their hint, then lexicographic flip sets), one"
        + " with no valid vector skipped on a charged proof; per usable rectangle each is funded"
        + " floor(A / K) of the request's remaining credit A with K assignments still to have their"
        + " turn, until the first drawn and bound)";

    /// <summary>
    /// Maps 0 to "Before" and every other value to "After", so an out-of-range entry prints as
    /// After. Only the presence of Parallel shows, never its content. For example, Bands [0, 1, 0]
    /// with a non-null Parallel gives "loose-bands/2: bands Before,After,Before;
    /// loose-parallel-links/1", and empty Bands gives "loose-bands/2: bands ".
    /// </summary>
    public string Text() => "loose-bands/2: bands " + string.Join(",", Bands.Select(b => b == 0 ? "Before" : "After"))
        + (Parallel == null ? "" : "; loose-parallel-links/1");
}

/// <summary>
/// The node icon setting: its mode, its position against the node's rectangle and its sizing.
/// </summary>
public sealed record NodeIcon(NodeIconMode Mode, NodeIconPosition Position,
    float? FontRatio, float? Scale, float? FixedPt, float GapPt, float? FontPt)
{
    /// <summary>True when the icon sits beside the label, on the Left or Right.</summary>
    public bool Beside => Position is NodeIconPosition.Right or NodeIconPosition.Left;
}

/// <summary>
/// A placed icon's size, position and the margins it leaves on each side.
/// </summary>
public readonly record struct IconLayout(float Size, float X, float Y,
    float MarginLeft, float MarginRight, float MarginTop, float MarginBottom);
