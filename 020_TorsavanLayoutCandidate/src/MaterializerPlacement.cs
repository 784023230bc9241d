/*
 * Serializes a drawing and the candidate's chosen records to indented UTF-8 JSON with a fixed
 * member order: nodes, lanes, routes and labels first, then each optional record only when it is
 * present. Json decides which members appear, and small writers such as Fold, Licences, LanedFold,
 * LaneColumns and RegionPlacementMember each write one member. LicencesJson writes the licence
 * array as a document of its own, and Sidecar writes the profile, departure length and convention.
 * Each text ends with LF line endings and one final newline.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.Json;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

public static partial class Materializer
{
    /// <summary>
    /// For each arrival, the route with that edge id supplies the source node; First throws if
    /// there is none. The label is the edge id when any drawn label carries that id.
    /// </summary>
    private static void IncomingPartitions(Utf8JsonWriter w, Candidate c, ImmutableArray<DrawnRoute32> routes, ImmutableArray<DrawnLabel32> labels)
    {
        w.WriteStartArray("incomingPartitions");
        foreach (var p in c.IncomingPartitions)
        {
            w.WriteStartObject();
            Str(w, "family", "incoming-groups/2");
            Str(w, "targetId", p.Target.Value);
            w.WriteStartArray("arrivals");
            foreach (var a in p.Arrivals)
            {
                var route = routes.First(x => x.Id.Equals(a.Edge));
                w.WriteStartObject();
                Str(w, "edgeId", a.Edge.Value);
                Str(w, "nodeId", route.From.Value);
                Str(w, "site", a.Site.ToString());
                if (labels.Any(l => l.Id.Equals(a.Edge)))
                {
                    Str(w, "label", a.Edge.Value);
                }
                else
                {
                    w.WriteNull("label");
                }

                w.WriteEndObject();
            }

            w.WriteEndArray();
            w.WriteStartArray("groups");
            foreach (var g in p.Groups)
            {
                w.WriteStartObject();
                Str(w, "site", g.Site.ToString());
                Str(w, "construction", g.Construction);
                IdArray(w, "members", [.. g.Members.Select(m => m.Value)]);
                if (g.Tree)
                {
                    Str(w, "treeId", "IncomingGroup:" + p.Target.Value + ":" + g.Site.ToString());
                }
                else
                {
                    w.WriteNull("treeId");
                }

                w.WriteEndObject();
            }

            w.WriteEndArray();
            w.WriteEndObject();
        }

        w.WriteEndArray();
    }

    /// <summary>
    /// Writes one target per member: the node and side where the member's route ends; the label is
    /// always null.
    /// </summary>
    private static void ForkTargets(Utf8JsonWriter w, TreeChoice t, ImmutableArray<DrawnRoute32> routes)
    {
        Str(w, "family", "process-bus-fork/1");
        w.WriteStartArray("targets");
        foreach (var m in t.Members)
        {
            var route = routes.First(x => x.Id.Equals(m));
            w.WriteStartObject();
            Str(w, "edgeId", m.Value);
            Str(w, "nodeId", route.To.Value);
            Str(w, "side", route.ToSide.ToString());
            w.WriteNull("label");
            w.WriteEndObject();
        }

        w.WriteEndArray();
    }

    private static void Point(Utf8JsonWriter w, string name, (float, float) p)
    {
        w.WriteStartObject(name);
        Float(w, "x", p.Item1);
        Float(w, "y", p.Item2);
        w.WriteEndObject();
    }

    private static string Json(ImmutableArray<DrawnNode32> nodes, ImmutableArray<DrawnRoute32> routes, ImmutableArray<DrawnLabel32> labels, ImmutableArray<DrawnLane32> lanes)
        => Json(nodes, routes, labels, lanes, ImmutableArray<TreeRecord32>.Empty);

    /// <summary>
    /// licensed, folded and free each add their own optional members, and omitting one drops only
    /// those members. Routes and labels are also read while writing the partition and shared-label
    /// records.
    /// </summary>
    private static string Json(ImmutableArray<DrawnNode32> nodes, ImmutableArray<DrawnRoute32> routes, ImmutableArray<DrawnLabel32> labels, ImmutableArray<DrawnLane32> lanes, ImmutableArray<TreeRecord32> trees, Candidate? licensed = null, FoldPlan? folded = null, FreeRecord? free = null)
    {
        using var s = new MemoryStream();
        using (var w = new Utf8JsonWriter(s, new JsonWriterOptions { Indented = true }))
        {
            w.WriteStartObject();
            w.WriteStartArray("nodes");
            foreach (var n in nodes)
            {
                w.WriteStartObject();
                Str(w, "nodeId", n.Id.Value);
                WriteBox(w, "box", n.Box);
                Number(w, "fontPt", n.FontPt);
                // lineCount appears only when the node has one.
                if (n.LineCount is long lines)
                {
                    w.WriteNumber("lineCount", lines);
                }

                w.WriteEndObject();
            }

            w.WriteEndArray();
            w.WriteStartArray("lanes");
            foreach (var l in lanes)
            {
                w.WriteStartObject();
                Str(w, "laneId", l.Id.Value);
                WriteBox(w, "bounds", l.Bounds);
                if (l.Header is Box32 header)
                {
                    WriteBox(w, "headerBand", header);
                }

                if (l.HeaderFontPt is Dyadic headerFont)
                {
                    Number(w, "headerFontPt", headerFont);
                }

                w.WriteEndObject();
            }

            w.WriteEndArray();
            w.WriteStartArray("routes");
            foreach (var r in routes)
            {
                w.WriteStartObject();
                Str(w, "edgeId", r.Id.Value);
                w.WriteStartObject("from");
                Str(w, "nodeId", r.From.Value);
                Str(w, "side", r.FromSide.ToString());
                w.WriteEndObject();
                w.WriteStartObject("to");
                Str(w, "nodeId", r.To.Value);
                Str(w, "side", r.ToSide.ToString());
                w.WriteEndObject();
                w.WriteStartArray("points");
                foreach (var (px, py) in r.Points)
                {
                    w.WriteStartObject();
                    Float(w, "x", px);
                    Float(w, "y", py);
                    w.WriteEndObject();
                }

                w.WriteEndArray();
                w.WriteEndObject();
            }

            w.WriteEndArray();
            w.WriteStartArray("labels");
            foreach (var l in labels)
            {
                w.WriteStartObject();
                Str(w, "edgeId", l.Id.Value);
                WriteBox(w, "box", l.Box);
                Number(w, "fontPt", l.FontPt);
                w.WriteEndObject();
            }

            w.WriteEndArray();
            // The mergeTrees member is left out entirely when there are no trees.
            if (!trees.IsEmpty)
            {
                w.WriteStartArray("mergeTrees");
                foreach (var t in trees)
                {
                    w.WriteStartObject();
                    Str(w, "treeId", t.Tree.Id);
                    // The kind is chosen by precedence: Multiway, then the split and fan-in
                    // families, then Incoming, Bus, ProcessFork and Join, else Fork. A multiway
                    // tree that also has the decision-split family is written as MultiwaySplit.
                    Str(w, "kind", t.Tree.Multiway ? "MultiwaySplit" : t.Tree.Family == "decision-split/1" ? "Split" : t.Tree.Family == "laned-fan-in/1" ? "FanIn" : t.Tree.Incoming ? "IncomingGroup" : t.Tree.Bus ? "Bus" : t.Tree.ProcessFork ? "ProcessFork" : t.Tree.Join ? "Join" : "Fork");
                    Str(w, "nodeId", t.Tree.Node.Value);
                    Str(w, "place", t.Tree.Place.ToString());
                    w.WriteStartArray("members");
                    foreach (var m in t.Tree.Members)
                    {
                        w.WriteRawValue(CodeUnitText.Quote(m.Value), skipInputValidation: true);
                    }

                    w.WriteEndArray();
                    w.WriteStartArray("junctions");
                    foreach (var j in t.Junctions)
                    {
                        w.WriteStartObject();
                        Str(w, "junctionId", j.Id);
                        Point(w, "point", j.At);
                        Str(w, "member", j.Member.Value);
                        Str(w, "branchSide", j.Approach);
                        w.WriteEndObject();
                    }

                    w.WriteEndArray();
                    w.WriteStartArray("segments");
                    foreach (var seg in t.Segments)
                    {
                        w.WriteStartObject();
                        Str(w, "segmentId", seg.Id);
                        Point(w, "start", seg.A);
                        Point(w, "end", seg.B);
                        w.WriteStartObject("owners");
                        // first and last are the 1-based indices of the first and last members
                        // that own the segment.
                        w.WriteNumber("first", seg.First);
                        w.WriteNumber("last", seg.Last);
                        w.WriteEndObject();
                        w.WriteEndObject();
                    }

                    w.WriteEndArray();
                    if (t.Tree.Join)
                    {
                        w.WriteNumber("arrowheads", 1);
                    }

                    if (t.Tree.Bundle)
                    {
                        Str(w, "bundle", "parallel-bundles/1");
                    }

                    if (t.Tree.SharedSide)
                    {
                        Str(w, "sharedSide", "shared-sides/1");
                    }

                    if (t.Tree.ProcessFork)
                    {
                        ForkTargets(w, t.Tree, routes);
                    }

                    if (t.Tree.Incoming)
                    {
                        Str(w, "family", "incoming-groups/2");
                        Str(w, "construction", t.Tree.Construction);
                    }

                    // A non-join tree with a family takes its shared label from the drawn label of
                    // its first member, and every member is listed as an owner.
                    var family = t.Tree.Family;
                    if (family != null)
                    {
                        Str(w, "family", family);
                        if (!t.Tree.Join)
                        {
                            var label = labels.FirstOrDefault(l => l.Id.Equals(t.Tree.Members[0]));
                            if (label != null)
                            {
                                w.WriteStartObject("sharedLabel");
                                WriteBox(w, "box", label.Box);
                                w.WriteStartArray("owners");
                                foreach (var m in t.Tree.Members)
                                {
                                    w.WriteRawValue(CodeUnitText.Quote(m.Value), skipInputValidation: true);
                                }

                                w.WriteEndArray();
                                w.WriteEndObject();
                            }
                        }
                    }

                    // Multiway trees add their split points; the shared label follows only when
                    // the tree shares its label and the first member has a drawn label.
                    if (t.Tree.Multiway)
                    {
                        MultiwayMembers(w, t);
                    }

                    if (t.Tree.Multiway && t.Tree.SharedLabel)
                    {
                        var label = labels.FirstOrDefault(l => l.Id.Equals(t.Tree.Members[0]));
                        if (label != null)
                        {
                            w.WriteStartObject("sharedLabel");
                            WriteBox(w, "box", label.Box);
                            w.WriteStartArray("owners");
                            foreach (var m in t.Tree.Members)
                            {
                                w.WriteRawValue(CodeUnitText.Quote(m.Value), skipInputValidation: true);
                            }

                            w.WriteEndArray();
                            w.WriteEndObject();
                        }
                    }

                    w.WriteEndObject();
                }

                w.WriteEndArray();
            }

            // Bend licences are written only when there is at least one licence and the candidate
            // has a binding.
            if (licensed != null && !licensed.Licences.IsEmpty)
            {
                var binding = licensed.Binding;
                if (binding != null)
                {
                    Licences(w, "bendLicences", licensed.Licences, licensed.Request, licensed.DepartureLength, binding);
                }
            }

            if (folded != null)
            {
                var structural = folded.Structural;
                if (structural != null)
                {
                    Fold(w, folded, structural);
                }
            }

            if (licensed != null && !licensed.RoleChoices.IsEmpty)
            {
                w.WriteStartArray("decisionRoles");
                foreach (var role in licensed.RoleChoices)
                {
                    w.WriteStartObject();
                    // A complete role uses laned-roles/2 and also lists its incoming and branch
                    // ports. Otherwise the rule is decision-roles/1 without a placement and
                    // laned-roles/1 with one.
                    Str(w, "rule", role.Complete ? "laned-roles/2" : licensed.Placement == null ? "decision-roles/1" : "laned-roles/1");
                    Str(w, "decision", role.Decision.Value);
                    IdArray(w, "sideways", [.. role.Sideways.Select(e => e.Value)]);
                    if (role.Complete)
                    {
                        Ports(w, "incoming", role.Incoming);
                        Ports(w, "branches", role.Branches);
                    }

                    w.WriteEndObject();
                }

                w.WriteEndArray();
            }

            if (licensed != null)
            {
                var placement = licensed.Placement;
                if (placement != null)
                {
                    w.WriteStartObject("placement");
                    Str(w, "rule", placement.Rule);
                    w.WriteStartArray("subColumns");
                    foreach (var sc in placement.SubColumns)
                    {
                        w.WriteStartObject();
                        Str(w, "lane", sc.Lane.Value);
                        Str(w, "creator", sc.Creator.Value);
                        w.WriteNumber("position", sc.Position);
                        IdArray(w, "members", [.. sc.Members.Select(m => m.Value)]);
                        w.WriteEndObject();
                    }

                    w.WriteEndArray();
                    w.WriteStartArray("sinkRows");
                    foreach (var row in placement.SinkRows)
                    {
                        w.WriteStartObject();
                        Str(w, "sink", row.Sink.Value);
                        w.WriteNumber("choice", row.Choice);
                        w.WriteNumber("row", row.Row);
                        w.WriteEndObject();
                    }

                    w.WriteEndArray();
                    IdArray(w, "sinkArrivals", [.. placement.SinkArrivals.Select(e => e.Value)]);
                    w.WriteEndObject();
                }
            }

            if (licensed != null && !licensed.PairChoices.IsEmpty)
            {
                w.WriteStartArray("pairChoices");
                foreach (var pair in licensed.PairChoices)
                {
                    w.WriteStartObject();
                    Str(w, "rule", "pair-wave/1");
                    IdArray(w, "decisions", [pair.First.Value, pair.Second.Value]);
                    // Each decision in the pair is marked Normal or Mirror from its own flag, in
                    // the same order as the decisions.
                    IdArray(w, "sides", [pair.FirstNormal ? "Normal" : "Mirror", pair.SecondNormal ? "Normal" : "Mirror"]);
                    w.WriteEndObject();
                }

                w.WriteEndArray();
            }

            if (licensed != null && !licensed.IncomingPartitions.IsEmpty)
            {
                IncomingPartitions(w, licensed, routes, labels);
            }

            if (licensed != null)
            {
                var lanedFold = licensed.LanedFold;
                if (lanedFold != null)
                {
                    LanedFold(w, lanedFold);
                }
            }

            if (licensed != null)
            {
                var laneColumns = licensed.LaneColumns;
                if (laneColumns != null)
                {
                    LaneColumns(w, laneColumns);
                }
            }

            if (licensed != null && !licensed.MultiwayPartitions.IsEmpty)
            {
                MultiwayPartitions(w, licensed, routes, labels);
            }

            if (licensed != null)
            {
                var regionPlacement = licensed.RegionPlacement;
                if (regionPlacement != null)
                {
                    RegionPlacementMember(w, regionPlacement);
                }
            }

            if (licensed != null && !licensed.AroundRoutes.IsEmpty)
            {
                w.WriteStartArray("aroundRoutes");
                foreach (var e in licensed.AroundRoutes)
                {
                    w.WriteRawValue(CodeUnitText.Quote(e.Value), skipInputValidation: true);
                }

                w.WriteEndArray();
            }

            if (free != null)
            {
                FreeRecordMember(w, free, routes, labels);
            }

            w.WriteEndObject();
        }

        // Any CRLF the indented writer emits becomes LF, and one newline is appended, so the text
        // does not depend on the platform's line ending.
        return Encoding.UTF8.GetString(s.ToArray()).Replace("\r\n", "\n", StringComparison.Ordinal) + "\n";
    }

    /// <summary>
    /// Writes bands 0 to BandCount − 1 with each band's nodes sorted by NodeId.Ordinal. Signs,
    /// Forms and Origins are indexed by band and must cover every band. A positive sign gives the
    /// identity transform; zero or negative gives flow-mirror.
    /// </summary>
    private static void Fold(Utf8JsonWriter w, FoldPlan plan, StructuralFold fold)
    {
        w.WriteStartObject("fold");
        Str(w, "family", "fold/2");
        Str(w, "reading", "fold-reading/2");
        w.WriteStartArray("bands");
        for (int band = 0; band < plan.BandCount; band++)
        {
            w.WriteStartObject();
            w.WriteNumber("index", band);
            w.WriteStartArray("nodes");
            foreach (var id in plan.Bands.Where(kv => kv.Value == band).Select(kv => kv.Key).OrderBy(n => n, NodeId.Ordinal))
            {
                w.WriteRawValue(CodeUnitText.Quote(id.Value), skipInputValidation: true);
            }

            w.WriteEndArray();
            w.WriteNumber("sign", fold.Signs[band]);
            Str(w, "form", fold.Forms[band]);
            w.WriteStartObject("planOrigin");
            Number(w, "x", fold.Origins[band].Item1);
            Number(w, "y", fold.Origins[band].Item2);
            w.WriteEndObject();
            Str(w, "transform", fold.Signs[band] > 0 ? "identity" : "flow-mirror");
            w.WriteEndObject();
        }

        w.WriteEndArray();
        w.WriteStartArray("turns");
        foreach (var turn in fold.Turns)
        {
            w.WriteStartObject();
            Str(w, "edgeId", turn.Edge.Value);
            w.WriteNumber("fromBand", turn.From);
            // A turn always goes from its band to the next one.
            w.WriteNumber("toBand", turn.From + 1);
            Str(w, "shape", turn.Shape);
            w.WriteEndObject();
        }

        w.WriteEndArray();
        // The two-turn certificate is written only when the fold carries a body length.
        if (fold.TwoTurnBody is Dyadic body)
        {
            w.WriteStartObject("familyCertificate");
            Str(w, "kind", "TwoTurnException");
            Number(w, "body", body);
            w.WriteEndObject();
        }

        w.WriteEndObject();
    }

    /// <summary>
    /// Writes the licences as a top-level JSON array, with the same text Json embeds under
    /// bendLicences.
    /// </summary>
    public static string LicencesJson(ImmutableArray<UsedLicence> used, DomainRequest request, Dyadic departure, LicenceBinding binding)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(binding);
        using var s = new MemoryStream();
        using (var w = new Utf8JsonWriter(s, new JsonWriterOptions { Indented = true }))
        {
            Licences(w, null, used, request, departure, binding);
        }

        return Encoding.UTF8.GetString(s.ToArray()).Replace("\r\n", "\n", StringComparison.Ordinal) + "\n";
    }

    /// <summary>
    /// Licence ids are numbered BL1, BL2, … by position in used. The rule, model and convention
    /// strings are fixed except the size convention and snapshot, which come from the binding. The
    /// single band holds every request node sorted ordinally, matching the unfolded fold family.
    /// </summary>
    private static void Licences(Utf8JsonWriter w, string? member, ImmutableArray<UsedLicence> used, DomainRequest request, Dyadic departure, LicenceBinding binding)
    {
        if (member == null)
        {
            w.WriteStartArray();
        }
        else
        {
            w.WriteStartArray(member);
        }

        int count = 0;
        foreach (var u in used)
        {
            var licence = u.Licence;
            w.WriteStartObject();
            count++;
            Str(w, "licenceId", "BL" + count.ToString(CultureInfo.InvariantCulture));
            Str(w, "kind", licence.Kind.ToString());
            Str(w, "ruleVersion", "bend-licence/2");
            Str(w, "placeModel", "side-midpoint/1");
            Str(w, "sizeConvention", binding.SizeConvention);
            Str(w, "sizeIdentity", "derived-ratio-minimum kind-ratio/1 ratio-grid/1 size-origin/1");
            Str(w, "snapshot", binding.Snapshot);
            Str(w, "wrapPolicy", "node-wrap/format-default/1");
            Str(w, "foldFamily", "unfolded");
            Number(w, "linkSpacing", departure);
            w.WriteStartArray("stageDomain");
            foreach (var stage in BendLicences.StageDomain)
            {
                // Each stage value is turned into a double, then a binary32, and printed with "R",
                // so it round-trips as that float; the writer validates the number text.
                w.WriteRawValue(((float)Math.ScaleB((double)stage.Mantissa, stage.Exponent)).ToString("R", CultureInfo.InvariantCulture), skipInputValidation: false);
            }

            w.WriteEndArray();
            Str(w, "gapRule", "least-gap/1");
            w.WriteStartArray("bands");
            w.WriteStartArray();
            foreach (var id in request.Nodes.Select(n => n.Id).OrderBy(n => n, NodeId.Ordinal))
            {
                w.WriteRawValue(CodeUnitText.Quote(id.Value), skipInputValidation: true);
            }

            w.WriteEndArray();
            w.WriteEndArray();
            var decision = licence.Decision;
            if (decision != null)
            {
                Str(w, "decision", decision.Value);
            }

            IdArray(w, "branches", licence.Branches.Select(e => e.Value));
            Str(w, "bent", u.Bent.Value);
            // Only strict alternate-path licences name a path and the edge that forces it.
            if (licence.Kind == BendLicenceKind.StrictAlternatePath)
            {
                IdArray(w, "path", licence.Path.Select(e => e.Value));
                Str(w, "forcingEdge", licence.Forcing.Value);
            }

            // Space-overflow licences give the available and needed room and the per-edge gaps and
            // per-node bounds instead of targets and lanes.
            if (licence.Kind != BendLicenceKind.SpaceOverflow)
            {
                IdArray(w, "targets", licence.Targets.Select(n => n.Value));
                // A missing lane is written as an empty string so that the lanes array stays
                // aligned with the targets.
                IdArray(w, "lanes", licence.Lanes.Select(n => n?.Value ?? ""));
            }
            else
            {
                Str(w, "extent", "CrossBody");
                Number(w, "available", licence.Available);
                Number(w, "need", licence.Need);
                w.WriteStartArray("gaps");
                foreach (var (edge, gap) in licence.Gaps)
                {
                    w.WriteStartObject();
                    Str(w, "edgeId", edge.Value);
                    Number(w, "gap", gap);
                    w.WriteEndObject();
                }

                w.WriteEndArray();
                w.WriteStartArray("bounds");
                foreach (var (node, cross) in licence.Bounds)
                {
                    w.WriteStartObject();
                    Str(w, "nodeId", node.Value);
                    Number(w, "cross", cross);
                    w.WriteEndObject();
                }

                w.WriteEndArray();
            }

            w.WriteEndObject();
        }

        w.WriteEndArray();
    }

    /// <summary>
    /// The laned-fold choice: its family, then its bands, regions, rows and turns.
    /// </summary>
    private static void LanedFold(Utf8JsonWriter w, LanedFoldChoice record)
    {
        w.WriteStartObject("lanedFold");
        Str(w, "family", record.Family);
        w.WriteStartArray("bands");
        foreach (var b in record.Bands)
        {
            w.WriteStartObject();
            w.WriteNumber("index", b.Index);
            w.WriteNumber("sign", b.Sign);
            Str(w, "form", b.Form);
            IdArray(w, "nodes", b.Nodes.Select(n => n.Value));
            w.WriteEndObject();
        }
        w.WriteEndArray();
        w.WriteStartArray("regions");
        foreach (var x in record.Regions)
        {
            w.WriteStartObject();
            Str(w, "lane", x.Lane.Value);
            w.WriteNumber("band", x.Band);
            w.WriteNumber("subColumn", x.SubColumn);
            IdArray(w, "members", x.Members.Select(n => n.Value));
            w.WriteEndObject();
        }
        w.WriteEndArray();
        w.WriteStartArray("rows");
        foreach (var r in record.Rows)
        {
            w.WriteStartObject();
            w.WriteNumber("band", r.Band);
            w.WriteNumber("row", r.Row);
            IdArray(w, "members", r.Members.Select(n => n.Value));
            w.WriteEndObject();
        }
        w.WriteEndArray();
        w.WriteStartArray("turns");
        foreach (var t in record.Turns)
        {
            w.WriteStartObject();
            Str(w, "edgeId", t.Edge.Value);
            w.WriteNumber("fromBand", t.FromBand);
            w.WriteNumber("toBand", t.ToBand);
            Str(w, "shape", t.Shape);
            w.WriteEndObject();
        }
        w.WriteEndArray();
        w.WriteEndObject();
    }

    /// <summary>
    /// The lane-columns choice: per column its lane, index, sign and members; then every
    /// edge's construction, its corridor if any, and its crossings.
    /// </summary>
    private static void LaneColumns(Utf8JsonWriter w, LaneColumnsChoice record)
    {
        w.WriteStartObject("laneColumns");
        Str(w, "family", record.Family);
        w.WriteStartArray("columns");
        foreach (var c in record.Columns)
        {
            w.WriteStartObject();
            Str(w, "lane", c.Lane.Value);
            w.WriteNumber("index", c.Index);
            w.WriteNumber("sign", c.Sign);
            IdArray(w, "members", c.Members.Select(n => n.Value));
            w.WriteEndObject();
        }
        w.WriteEndArray();
        w.WriteStartArray("edges");
        foreach (var e in record.Edges)
        {
            w.WriteStartObject();
            Str(w, "edgeId", e.Edge.Value);
            Str(w, "construction", e.Construction);
            var corridor = e.Corridor;
            if (corridor != null)
            {
                w.WriteStartObject("corridor");
                Str(w, "lane", corridor.Lane.Value);
                w.WriteNumber("column", corridor.Column);
                Str(w, "side", corridor.Side);
                w.WriteEndObject();
            }
            w.WriteStartArray("crossings");
            foreach (var c in e.Crossings)
            {
                w.WriteStartObject();
                Str(w, "lane", c.Lane.Value);
                w.WriteNumber("column", c.Column);
                w.WriteNumber("gap", c.Gap);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteEndObject();
        }
        w.WriteEndArray();
        w.WriteEndObject();
    }

    /// <summary>
    /// Writes each id as a raw quoted literal, in the order given.
    /// </summary>
    private static void IdArray(Utf8JsonWriter w, string name, IEnumerable<string> ids)
    {
        w.WriteStartArray(name);
        foreach (var id in ids)
        {
            w.WriteRawValue(CodeUnitText.Quote(id), skipInputValidation: true);
        }

        w.WriteEndArray();
    }

    private static void Ports(Utf8JsonWriter w, string name, ImmutableArray<RolePort> ports)
    {
        w.WriteStartArray(name);
        foreach (var p in ports)
        {
            w.WriteStartObject();
            Str(w, "edge", p.Edge.Value);
            Str(w, "side", p.Side.ToString());
            w.WriteEndObject();
        }

        w.WriteEndArray();
    }

    /// <summary>
    /// UTF8Encoding(false) decodes without a byte-order mark; line endings are normalized in the
    /// same way as Json.
    /// </summary>
    private static string Sidecar(Dyadic departure, ConventionProfile convention)
    {
        using var s = new MemoryStream();
        using (var w = new Utf8JsonWriter(s, new JsonWriterOptions { Indented = true }))
        {
            w.WriteStartObject();
            Str(w, "profile", Profile);
            Number(w, "departureLength", departure);
            // The convention is written only when the profile has an id.
            var id = ConventionProfiles.IdOf(convention);
            if (id != null)
            {
                Str(w, "convention", id);
            }

            w.WriteEndObject();
        }

        return new UTF8Encoding(false).GetString(s.ToArray()).Replace("\r\n", "\n", StringComparison.Ordinal) + "\n";
    }

    /// <summary>
    /// Prices the region-placement record: 3 units, plus 5 and the member count per region, plus 3,
    /// the node count and 1 for a lane per column. One region of 2 members and one laned column of
    /// 3 nodes cost 3 + 7 + 7 = 17.
    /// </summary>
    private static long RegionPlacementCost(RegionPlacementChoice r)
    {
        long units = 3L;
        foreach (var region in r.Regions)
        {
            units += 5L + region.Members.Length;
        }

        foreach (var column in r.Columns)
        {
            units += 3L + column.Nodes.Length + (column.Lane != null ? 1 : 0);
        }

        return units;
    }

    private static void RegionPlacementMember(Utf8JsonWriter w, RegionPlacementChoice r)
    {
        w.WriteStartObject("regionPlacement");
        Str(w, "rule", r.Rule);
        Str(w, "family", r.Family);
        w.WriteStartArray("regions");
        foreach (var region in r.Regions)
        {
            w.WriteStartObject();
            Str(w, "regionId", region.Id);
            // A missing parent, entry or root merge is written as JSON null, whereas a column
            // without a lane simply leaves out laneId.
            if (region.Parent != null)
            {
                Str(w, "parentId", region.Parent);
            }
            else
            {
                w.WriteNull("parentId");
            }

            if (region.Entry != null)
            {
                Str(w, "entryId", region.Entry.Value);
            }
            else
            {
                w.WriteNull("entryId");
            }

            if (region.RootMerge != null)
            {
                Str(w, "rootMergeId", region.RootMerge.Value);
            }
            else
            {
                w.WriteNull("rootMergeId");
            }

            var members = new string[region.Members.Length];
            for (int i = 0; i < members.Length; i++)
            {
                members[i] = region.Members[i].Value;
            }

            IdArray(w, "memberIds", members);
            w.WriteEndObject();
        }

        w.WriteEndArray();
        w.WriteStartArray("columns");
        foreach (var column in r.Columns)
        {
            w.WriteStartObject();
            Str(w, "regionId", column.Region);
            if (column.Lane != null)
            {
                Str(w, "laneId", column.Lane.Value);
            }

            w.WriteNumber("index", column.Index);
            var ids = new string[column.Nodes.Length];
            for (int i = 0; i < ids.Length; i++)
            {
                ids[i] = column.Nodes[i].Value;
            }

            IdArray(w, "nodeIds", ids);
            w.WriteEndObject();
        }

        w.WriteEndArray();
        w.WriteEndObject();
    }
}
