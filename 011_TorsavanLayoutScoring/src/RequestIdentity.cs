using System.Security.Cryptography;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Scoring;

/// <summary>
/// The Solver-owned identity of a scored request: the scoring return, its policy
/// and the conventions that read it (C2.b §1). It is not the request hash of §0,
/// which stops before the convention triple and serves the engine formats that
/// have no conventions yet; the two are computed by one writer, with one rule for
/// every variable-length run, so the agreement between them is a checked fact (§1).
/// </summary>
internal static partial class RequestIdentity
{
    /// <summary>The identity's version label, distinct from every contract version (§1).</summary>
    public const string RegressionVersion = "torsavan-scoring/c2b-regression-context/c3a-v1";

    /// <summary>
    /// The header order is part of the key: label, policy id, score policy version, then geometry,
    /// measurement and validation conventions, then the request. Swapping any two changes every
    /// key.
    /// </summary>
    public static string Of(
        ScoringRequest r,
        string policyId,
        SemanticVersion scorePolicyVersion,
        RequestConventions conventions)
    {
        var w = new IdentityWriter();
        w.Text(RegressionVersion);
        w.Text(policyId);
        w.Version(scorePolicyVersion);
        w.Version(conventions.GeometryConvention);
        w.Version(conventions.MeasurementConvention);
        w.Version(conventions.ValidationProfile);
        WriteRequest(w, r);
        return w.Hash();
    }

    /// <summary>
    /// The request in the identity's own rendering: the admitted object and nothing
    /// else. The curves, the evidence, the defects, the margins and the score are
    /// reportings (C2.b §11), so they never enter the request identity; the canvas,
    /// the intent canvas and the text conventions are admitted and so are (§1).
    /// </summary>
    public static void WriteRequest(IdentityWriter w, ScoringRequest r)
    {
        w.Tag(0x01);
        w.Byte((byte)r.Map.Direction);

        w.Tag(0x02);
        // Sorted by ordinal id so the dictionary's enumeration order never reaches the bytes; two
        // requests with equal contents hash alike.
        var nodes = r.Nodes.Values.OrderBy(n => n.Id, NodeId.Ordinal).ToList();
        // Each run starts with its count, so where one element ends and the next section begins is
        // never ambiguous.
        w.Count(nodes.Count);
        foreach (var n in nodes)
        {
            w.Text(n.Id.Value);
            w.Text(n.Kind);
            w.OptionalText(n.Lane?.Value);
            w.OptionalText(n.Wrap);
            w.TextBlock(n.Text);
            w.Text(n.SizePolicyKind);
            w.Value(n.FloorWidth);
            w.Value(n.FloorHeight);
        }

        w.Tag(0x03);
        var lanes = r.Lanes.Values.OrderBy(l => l.Id, LaneId.Ordinal).ToList();
        w.Count(lanes.Count);
        foreach (var l in lanes)
        {
            w.Text(l.Id.Value);
            w.OptionalText(l.Label);
            w.OptionalInteger(l.AuthoredOrder);
            w.TextBlock(l.HeaderText);
            w.OptionalText(l.Orientation);
            w.OptionalText(l.HeaderSide);
            w.OptionalValue(l.HeaderBandPt);
        }

        w.Tag(0x04);
        var edges = r.Edges.Values.OrderBy(e => e.Id, EdgeId.Ordinal).ToList();
        w.Count(edges.Count);
        foreach (var e in edges)
        {
            w.Text(e.Id.Value);
            w.Text(e.From.Value);
            w.Text(e.To.Value);
            w.Text(e.Direction);
            w.TextBlock(e.Label);
            w.OptionalText(e.FromSide);
            w.OptionalText(e.ToSide);
        }

        w.Tag(0x05);
        // A null pin map writes count zero, the same bytes as an empty one, so the two share a
        // key.
        var pins = r.Pins == null
            ? new List<RequestPin>()
            : r.Pins.Values.OrderBy(p => p.Node, NodeId.Ordinal).ToList();
        w.Count(pins.Count);
        foreach (var p in pins)
        {
            w.Text(p.Node.Value);
            w.Text(p.Kind);
            w.Value(p.CentreX);
            w.Value(p.CentreY);
        }

        // Tag 6 was the region of the split request, retired with it: the hash's
        // tags 1-5 and 7-12 are the unchanged ones (§0).
        w.Tag(0x07);
        var obstacles = r.Obstacles == null
            ? new List<RequestObstacle>()
            : r.Obstacles.Values.OrderBy(o => o.Id, ObstacleId.Ordinal).ToList();
        w.Count(obstacles.Count);
        foreach (var o in obstacles)
        {
            w.Text(o.Id.Value);
            w.Box(o.Bounds);
        }

        w.Tag(0x08);
        w.Canvas(r.IntentCanvas);

        w.Tag(0x09);
        w.OptionalValue(r.FloorPt);

        w.Tag(0x0A);
        w.Canvas(r.Canvas);

        w.Tag(0x0B);
        w.OptionalText(r.Options?.Mode);

        // What no conventions version governs yet is kept at its zero bytes (§1).
        w.Tag(0x0C);
        // Three absent markers, three zero bytes, that stand for the members no conventions
        // version governs yet.
        w.Present(false);
        w.Present(false);
        w.Present(false);

        // No current geometry writes nothing here, so the bytes of a request without it do not
        // depend on this step.
        var geometry = r.References?.CurrentGeometry;
        if (geometry != null)
            WriteCurrentGeometry(w, geometry);

        // Icon members (C2.c §4) are written only when the request carries at
        // least one: their section (tag 14) and the ordering constraints (tag
        // 15) enter the identity bytes only on a request that uses the features
        // (C2.c §10), so a request without them, and so every C2.b fixture, is
        // byte-for-byte unchanged.
        if (nodes.Any(n => n.Icon != null))
            WriteIcons(w, r);
        // This runs after icons and before node boxes; moving it reorders the stream and changes
        // keys.
        OrderingConstraints.WriteIdentity(w, r);

        // Node boxes (the v2.1 component, C2.d §5): the slide box one node
        // stands on now, a preference read for the anchor of a loop with no
        // entering edge, never a pin and never a size. Written only when the
        // request carries at least one, as tag 17 after icons and the
        // constraints.
        if (nodes.Any(n => n.Box != null))
            WriteNodeBoxes(w, r);
    }

    /// <summary>
    /// Tag 17: the per-node boxes, in node ordinal order: the count, then each
    /// node's id and its box {x, y, width, height} as exact decimals in slide
    /// points. A node without a box does not appear and its bytes are unchanged.
    /// </summary>
    private static void WriteNodeBoxes(IdentityWriter w, ScoringRequest r)
    {
        // 0x11 is tag 17.
        w.Tag(0x11);
        // This descriptive text is hashed as written: editing its wording, even one space, changes
        // the key of every request with a node box.
        w.Text("node-boxes/1 (intent.nodes[].box {x, y, width, height} is where " +
               "the node stands on the slide now, in slide points on the request's " +
               "slide: optional per node, a preference read for the anchor of a " +
               "loop that no edge enters, never a pin and never a size; a box of " +
               "zero width or height ZeroExtent, a negative one NegativeSize)");
        var boxed = r.Nodes.Values.Where(n => n.Box != null)
            .OrderBy(n => n.Id, NodeId.Ordinal).ToList();
        w.Count(boxed.Count);
        foreach (var node in boxed)
        {
            w.Text(node.Id.Value);
            // The null-forgiving operator relies on the Where filter above.
            w.Value(node.Box!.X);
            w.Value(node.Box.Y);
            w.Value(node.Box.Width);
            w.Value(node.Box.Height);
        }
    }

    /// <summary>
    /// Tag 14: the icon members (C2.c §4), in node ordinal order: the count, then
    /// each icon node's id, mode, position, the three optional size members as a
    /// presence marker before a real, and the gap. Field order inside an icon is
    /// exactly the contract's: fontRatio, scale, fixedPt, gapPt, then
    /// fontPt (iconOnly only). An iconText node has no font member; an iconOnly
    /// node has no text member (C2.c §6).
    ///
    /// A member's contract value is whatever decimal it carried; the hash folds it
    /// to the value the solver reads, which is binary32 (the documented transport
    /// shape), exactly as the node font sizes and the gap and header band already
    /// are in this writer. An integral member therefore enters the identity as
    /// the float it reads as: requests that differ only in that invisible part
    /// share a regression key, which is all a key without a solved geometry is.
    /// </summary>
    private static void WriteIcons(IdentityWriter w, ScoringRequest r)
    {
        // An absent member writes one zero byte; a present one writes 1, then its value.
        void Optional(IdentityWriter q, float? v)
        {
            q.Present(v.HasValue);
            // The float is hashed as the exact value it holds, so decimals that round to the same
            // binary32, such as 0.1 and 0.10000000149, share a key.
            if (v.HasValue) q.Value(Dyadic.FromBinary32(v.Value));
        }

        w.Tag(0x0E);
        w.Text("node-icons/1 (a node's icon member {mode iconText|iconOnly, " +
               "position above|right|below|left for iconText only, size {fontRatio, " +
               "scale} or {fixedPt}, gapPt, fontPt for iconOnly only}; an iconOnly " +
               "node has no text member and an empty measurement record or none; " +
               "the icon's size is fixedPt, or max(1, round half to even(font x " +
               "fontRatio) x scale) in binary32 at the drawn font, capped against the " +
               "box above 16 pt as the product caps it; an iconText node's content is " +
               "its label, the gap and the icon along the icon's axis and the larger " +
               "of the two across it, an iconOnly node's the icon alone, in the size " +
               "classes of its kind; the icon side's text margin is min(size + gap, " +
               "0.9 of that axis) and the other three are 0)");
        var icons = r.Nodes.Values.Where(n => n.Icon != null)
            .OrderBy(n => n.Id, NodeId.Ordinal).ToList();
        w.Count(icons.Count);
        foreach (var node in icons)
        {
            var icon = node.Icon!;
            w.Text(node.Id.Value);
            // Enums are written as one byte each, so renumbering a member changes keys. Position
            // is written for every mode so that each icon has the same fields in the same order.
            w.Byte((byte)icon.Mode);
            w.Byte((byte)icon.Position);
            Optional(w, icon.FontRatio);
            Optional(w, icon.Scale);
            Optional(w, icon.FixedPt);
            // The gap is always present, so it carries no presence marker.
            w.Value(Dyadic.FromBinary32(icon.GapPt));
            Optional(w, icon.FontPt);
        }
    }

    /// <summary>A reference box: its x, y, width and height as exact values.</summary>
    internal static void WriteReferenceBox(IdentityWriter w, ReferenceBox b)
    {
        // Same order as IdentityWriter.Box: x, y, width, height.
        w.Value(b.X);
        w.Value(b.Y);
        w.Value(b.Width);
        w.Value(b.Height);
    }
}
