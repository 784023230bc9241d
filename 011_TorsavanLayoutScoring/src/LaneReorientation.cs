using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Scoring;

/// <summary>
/// The constants below are the figures Binding quotes; changing one means changing its prose and
/// Version.
/// </summary>
public static class LaneReorientation
{
    /// <summary>
    /// The binding version.
    /// </summary>
    public const string Version = "lane-reorientation/1";

    /// <summary>
    /// The configured full-span band thickness for Top and Bottom headers.
    /// </summary>
    public static Dyadic NativeTopBottom { get; } = Dyadic.FromInteger(32);

    /// <summary>
    /// The configured full-span band thickness for Left and Right headers.
    /// </summary>
    public static Dyadic NativeLeftRight { get; } = Dyadic.FromInteger(80);

    /// <summary>
    /// The pinned interpretation in prose.
    /// </summary>
    public const string Binding =
        "lane-reorientation/1 (a coherent set of authored lanes whose orientation is not the " +
        "requested axis is read as lanes on that axis, Horizontal for LeftRight and RightLeft, " +
        "Vertical for TopDown and BottomUp, in authored order on the physical stacking axis, top to " +
        "bottom for horizontal lanes and left to right for vertical lanes in every direction; " +
        "every header moves to the flow-start side, Left for LeftRight, Right for RightLeft, Top for " +
        "TopDown, Bottom for BottomUp, with its text, font and style; every headed lane has one " +
        "band thickness, the greatest of the native 32 pt for Top and Bottom or 80 pt for Left and " +
        "Right and each header's measured line height plus 8 pt across a Top or Bottom band or 12 " +
        "pt across a Left or Right band, rounded up to the quarter point; the authored header side and headerBandPt are provenance " +
        "only; a coherent set means one non-null orientation for every lane and one authored header " +
        "side for every headed lane, that side an end of the authored lanes)";
}

/// <summary>
/// One lane under lane reorientation: its authored orientation, header side and band, next to
/// the orientation and header side it takes, and the native and needed band thickness.
/// </summary>
public sealed record EffectiveLane(
    string Id,
    string AuthoredOrientation,
    string AuthoredSide,
    Dyadic? AuthoredBand,
    string Orientation,
    string Side,
    Dyadic? Native,
    Dyadic? Need);
