/*
 * Parses a final drawing from a JSON element into a FinalDrawing, or refuses it. TryRead opens the
 * root against a closed field set, then reads nodes, lanes, routes and labels in that order
 * through a JsonFields helper, and Ids checks each id. Only when an ordering is given does it also
 * read the optional brokenOrdering list. Every step is chained with &&, so the first failure stops
 * the read and returns false, with the reason left in the shared Refusal. The root is closed only
 * after all its fields are read, and the drawing is built last.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Text.Json;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Scoring;

/// <summary>
/// Reads one final drawing: its nodes, lanes, routes and labels, each a closed set of fields.
/// When an ordering applies, the root also takes an optional <c>brokenOrdering</c> list.
/// <c>box</c> and <c>bounds</c> are <see cref="SlideBox"/> rectangles, and <c>from</c>/<c>to</c>
/// are route ends (a side and a node). Every id must pass the model's grammar.
/// </summary>
internal static class DrawingReader
{
    /// <summary>
    /// The closed field sets. The root under an ordering adds <c>brokenOrdering</c>.
    /// </summary>
    private static readonly string[] Root = { "nodes", "lanes", "routes", "labels" };

    /// <summary>
    /// Per-element field sets handed to j.Array or j.Object; lineCount, headerBand and headerFontPt
    /// are among them but are read with the optional readers.
    /// </summary>
    private static readonly string[] Node = { "nodeId", "box", "fontPt", "lineCount" };
    private static readonly string[] Lane = { "laneId", "bounds", "headerBand", "headerFontPt" };
    private static readonly string[] Route = { "edgeId", "from", "to", "points" };
    private static readonly string[] End = { "side", "nodeId" };
    private static readonly string[] Point = { "x", "y" };
    private static readonly string[] Label = { "edgeId", "box", "fontPt" };
    /// <summary>
    /// Same as Root plus brokenOrdering; TryRead picks this set only when an ordering is passed, so
    /// without one the root does not offer brokenOrdering as a field.
    /// </summary>
    private static readonly string[] RootUnderOrdering = { "nodes", "lanes", "routes", "labels", "brokenOrdering" };

    private static readonly string[] Broken =
        { "target", "relation", "anchor", "weight", "reason" };

    /// <summary>
    /// Reads with no ordering, so the root uses Root and BrokenOrdering stays null.
    /// </summary>
    public static bool TryRead(JsonElement rootElement, Refusal refusal, out FinalDrawing drawing) =>
        TryRead(rootElement, refusal, null, out drawing);

    public static bool TryRead(
        JsonElement rootElement, Refusal refusal, string? ordering, out FinalDrawing drawing)
    {
        // The out value must be set on every path, so each failure leaves it null.
        drawing = null!;
        JsonFields j = new(refusal, ScoreRejection.MalformedDrawing, ScoreRejection.UnknownDrawingProperty);
        // A non-object root is refused as malformed before any field is opened.
        if (rootElement.ValueKind is not JsonValueKind.Object)
        {
            return refusal.Set(ScoreRejection.MalformedDrawing, "the drawing root is not an object");
        }

        if (!Obj.Open(j, rootElement, "", ordering is null ? Root : RootUnderOrdering, out Obj root))
        {
            return false;
        }

        List<DrawnNode> nodes = [];
        // Each node needs nodeId, box and fontPt; a node id that fails the model's grammar refuses
        // the whole drawing through Ids.Node.
        if (!j.Array(root, "nodes", Node, n =>
        {
            if (!(j.String(n, "nodeId", out string raw) && Ids.Node(raw, refusal, out NodeId id) &&
                  j.Box(n, "box", out SlideBox box) &&
                  j.Number(n, "fontPt", out Dyadic fontPt) && j.OptionalInteger(n, "lineCount", out long? lines)))
            {
                return false;
            }

            nodes.Add(new DrawnNode(id, box, fontPt, lines));
            return true;
        }))
        {
            return false;
        }

        List<DrawnLane> lanes = [];
        if (!j.Array(root, "lanes", Lane, l =>
        {
            if (!(j.String(l, "laneId", out string raw) && Ids.Lane(raw, refusal, out LaneId id) &&
                  j.Box(l, "bounds", out SlideBox bounds) && j.OptionalBox(l, "headerBand", out SlideBox? band) &&
                  j.OptionalNumber(l, "headerFontPt", out Dyadic? size)))
            {
                return false;
            }

            lanes.Add(new DrawnLane(id, bounds, band, size));
            return true;
        }))
        {
            return false;
        }

        // A route's edge id is checked before its ends and points are opened.
        List<DrawnRoute> routes = [];
        if (!j.Array(root, "routes", Route, r =>
        {
            if (!(j.String(r, "edgeId", out string raw) && Ids.Edge(raw, refusal, out EdgeId edge)))
            {
                return false;
            }

            // Sides start empty and nodes start null because the from and to lambdas assign them
            // through captured locals, which must be definitely assigned before they are read
            // below.
            string fromSide = "";
            string toSide = "";
            NodeId? fromNode = null;
            NodeId? toNode = null;
            if (!j.Object(r, "from", End, f =>
                    j.String(f, "side", out fromSide) && j.String(f, "nodeId", out string anchor) &&
                    Ids.Node(anchor, refusal, out fromNode)))
            {
                return false;
            }

            if (!j.Object(r, "to", End, f =>
                    j.String(f, "side", out toSide) && j.String(f, "nodeId", out string anchor) &&
                    Ids.Node(anchor, refusal, out toNode)))
            {
                return false;
            }

            // Points keep their JSON order, and each one needs both x and y.
            List<Pt<Slide>> points = [];
            if (!j.Array(r, "points", Point, p =>
            {
                if (!(j.Number(p, "x", out Dyadic x) && j.Number(p, "y", out Dyadic y)))
                {
                    return false;
                }

                points.Add(new Pt<Slide>(x, y));
                return true;
            }))
            {
                return false;
            }

            routes.Add(new DrawnRoute(edge, fromNode!, fromSide, toNode!, toSide,
                points.ToImmutableArray()));
            return true;
        }))
        {
            return false;
        }

        List<DrawnLabel> labels = [];
        if (!j.Array(root, "labels", Label, l =>
        {
            if (!(j.String(l, "edgeId", out string raw) && Ids.Edge(raw, refusal, out EdgeId edge) &&
                  j.Box(l, "box", out SlideBox box) && j.Number(l, "fontPt", out Dyadic fontPt)))
            {
                return false;
            }

            labels.Add(new DrawnLabel(edge, box, fontPt));
            return true;
        }))
        {
            return false;
        }

        // Stays null unless the field is present, so an absent brokenOrdering and an empty one
        // differ: with an ordering given, a missing field gives BrokenOrdering null, while []
        // gives an empty array.
        List<BrokenOrderingEntry>? broken = null;
        if (ordering is not null)
        {
            List<BrokenOrderingEntry> entries = [];
            if (!j.OptionalArray(root, "brokenOrdering", Broken, b =>
                {
                    if (!(j.String(b, "target", out string target) && Ids.Node(target, refusal, out NodeId node) &&
                          j.String(b, "relation", out string relation) &&
                          j.String(b, "anchor", out string anchor) && Ids.Node(anchor, refusal, out NodeId other) &&
                          j.Number(b, "weight", out Dyadic weight) && j.String(b, "reason", out string reason)))
                    {
                        return false;
                    }

                    entries.Add(new BrokenOrderingEntry(node, relation, other, weight, reason));
                    return true;
                },
                    out bool present))
            {
                return false;
            }
            if (present)
            {
                broken = entries;
            }
        }

        // Closing comes after every field, including brokenOrdering, has been read.
        if (!root.Close())
        {
            return false;
        }

        // The constructor takes nodes, routes, labels, lanes, an order that differs from the
        // reading order.
        drawing = new FinalDrawing(
            nodes.ToImmutableArray(), routes.ToImmutableArray(), labels.ToImmutableArray(),
            lanes.ToImmutableArray())
        {
            BrokenOrdering = broken?.ToImmutableArray(),
        };
        return true;
    }
}
