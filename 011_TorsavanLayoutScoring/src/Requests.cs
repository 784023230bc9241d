using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;
namespace Torsavan.Layout.Scoring;
/// <summary>
/// Stateless scoring view of one admitted diagram node.
/// </summary>
/// <param name="FontPt">
/// Primary text-font point size, read from the admitted text.
/// </param>
/// <param name="FloorWidth">Authored width floor.</param>
/// <param name="FloorHeight">Authored height floor.</param>
/// <param name="Wrap">Admitted wrap policy word.</param>
/// <param name="SizePolicyKind">Admitted size policy kind word.</param>
/// <param name="Loose">Declared loose content extents, or null when absent.</param>
/// <param name="Icon">Optional admitted rendition, or null when absent.</param>
/// <param name="Box">Optional admitted boundary box, or null when absent.</param>
internal sealed record RequestNode(
    NodeId Id,
    string Kind,
    LaneId Lane,
    string Wrap,
    AdmittedText? Text,
    string SizePolicyKind,
    Dyadic FloorWidth,
    Dyadic FloorHeight)
{
    public Dyadic FontPt => Text.Font.SizePt;

    /// <summary>
    /// Init-only and outside the positional list, so it is set by an object initializer. It still
    /// takes part in record equality and in copies made by with.
    /// </summary>
    public RequestLoose? Loose { get; init; }

    /// <summary>
    /// Null means the node has no icon.
    /// </summary>
    public NodeIcon? Icon { get; init; }

    public ReferenceBox? Box { get; init; }
}
/// <summary>
/// Declared loose content extents of one request node.
/// </summary>
internal sealed record RequestLoose(Dyadic X, Dyadic Y);
/// <summary>
/// Stateless scoring view of one admitted diagram edge.
/// </summary>
/// <param name="LabelFontPt">
/// Edge-label font point size, or null when the edge carries no label.
/// </param>
internal sealed record RequestEdge(
    EdgeId Id,
    NodeId From,
    NodeId To,
    string Direction,
    AdmittedText? Label,
    string FromSide,
    string ToSide)
{
    /// <summary>
    /// Derived on every read rather than stored, so it always follows the current Label, and it is
    /// null exactly when Label is null.
    /// </summary>
    public Dyadic? LabelFontPt => Label?.Font.SizePt;
}
/// <summary>
/// Stateless scoring view of one admitted diagram lane.
/// </summary>
/// <param name="HeaderFontPt">
/// Lane-header font point size, or null when the lane carries no header text.
/// </param>
internal sealed record RequestLane(
    LaneId Id,
    string Label,
    long? AuthoredOrder,
    AdmittedText? HeaderText,
    string Orientation,
    string HeaderSide,
    Dyadic? HeaderBandPt)
{
    /// <summary>
    /// Derived from HeaderText on every read, so it stays null for a lane with no header text,
    /// independent of HeaderBandPt.
    /// </summary>
    public Dyadic? HeaderFontPt => HeaderText?.Font.SizePt;
}
