/*
 * Builds finished drawings from parts that are already drawn. Remerge keeps a drawing's nodes,
 * lanes, departure length and sidecar, takes new routes and labels, rebuilds the merge-tree
 * records from those routes and writes the JSON again. Free and Reference build a drawing straight
 * from placed parts and give it an R9 sidecar; Free also attaches shared captions.
 * FreeRecordMember and its two helpers write the free-placement record into that JSON, reading
 * drawn routes and labels by edge id.
 */
using System.Collections.Immutable;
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
    /// Rebuilds the drawing's JSON for new routes and labels under the same candidate, sharing its
    /// refusal handling with Materialize.
    /// </summary>
    public static MaterializeOutcome Remerge(CompiledCandidate compiled, MaterializedDrawing drawing, ImmutableArray<DrawnRoute32> routes, ImmutableArray<DrawnLabel32> labels, StageBudget? budget = null)
    {
        var b = budget ?? StageBudget.Unlimited();
        try
        {
            b.Enter(StagePhase.Materialization);
            if (compiled == null || drawing == null || routes.IsDefault || labels.IsDefault)
            {
                return MaterializeOutcome.Refuse(MaterializeRefusal.NullInput, "a null input");
            }

            // A folded drawing's band origins follow its ink, which a re-merge does not rebuild.
            if (compiled.Plan != null)
            {
                return MaterializeOutcome.Refuse(MaterializeRefusal.NotRemergeable, "a folded drawing's band origins follow its ink and are not rebuilt by a re-merge");
            }

            var candidate = compiled.Candidate;
            // One unit per node, lane and label, plus the point count plus one for each route. For
            // 3 nodes, 2 lanes, 1 label and two 4-point routes this gives 6 + 10 = 16.
            long totalUnits = drawing.Nodes.Length + drawing.Lanes.Length + labels.Length;
            foreach (var r in routes) { totalUnits += r.Points.Length + 1; }
            // The spend is captured before charging so that Record can log this re-merge's JSON
            // cost from that mark.
            long mark = b.Spent;
            b.Charge(totalUnits);
            b.Record("materializer.remerge.json", totalUnits, mark);
            // The candidate's record cost is charged after the Record call, so it is not part of
            // the figure logged under "materializer.remerge.json".
            b.Charge(RecordUnits(candidate));

            // Junction and segment coordinates come from route points, so the trees must be
            // rebuilt from the new routes.
            var trees = Run.Trees(candidate, routes, b);
            // The old sidecar text is reused unchanged; the candidate is passed so that its
            // licences, roles and placement records are written again.
            var fresh = new MaterializedDrawing(drawing.Nodes, routes, labels, drawing.Lanes, drawing.DepartureLength, Json(drawing.Nodes, routes, labels, drawing.Lanes, trees, candidate), drawing.DepartureJson);
            return MaterializeOutcome.Ok(fresh);
        }
        catch (FailedException f)
        {
            return MaterializeOutcome.Refuse(MaterializeRefusal.MaterializationFailed, f.Message);
        }
        catch (StageBudget.StopException s)
        {
            return MaterializeOutcome.Refuse(MaterializeRefusal.Interrupted, s.Phase + " " + s.Stop, s.Stop);
        }
    }

    /// <summary>
    /// Writes the trees and the free record but no candidate records, and sets Captions from the
    /// same trees and labels.
    /// </summary>
    internal static MaterializedDrawing Free(ImmutableArray<DrawnNode32> nodes, ImmutableArray<DrawnRoute32> routes, ImmutableArray<DrawnLabel32> labels, ImmutableArray<DrawnLane32> lanes, ImmutableArray<TreeRecord32> trees, Dyadic departure, FreeRecord record)
    {
        return new MaterializedDrawing(nodes, routes, labels, lanes, departure, Json(nodes, routes, labels, lanes, trees, null, null, record), Sidecar(departure, ConventionProfile.R9))
        {
            Captions = Captions(trees, labels),
        };
    }

    /// <summary>
    /// Builds one caption for each label whose id equals the first member of a multiway tree that
    /// shares its label; other trees are skipped. A tree must have at least one member.
    /// </summary>
    private static ImmutableArray<SharedCaption32> Captions(ImmutableArray<TreeRecord32> trees, ImmutableArray<DrawnLabel32> labels)
    {
        var builder = ImmutableArray.CreateBuilder<SharedCaption32>();
        foreach (var t in trees)
        {
            if (t.Tree.Multiway && t.Tree.SharedLabel)
            {
                // The shared label is looked up under the first member's edge id, as in Json's
                // sharedLabel member.
                var first = t.Tree.Members[0];
                foreach (var l in labels)
                {
                    if (l.Id.Equals(first))
                    {
                        builder.Add(new SharedCaption32(first, t.Tree.Members, l.Box));
                    }
                }
            }
        }

        return builder.ToImmutable();
    }

    private static void FreeRecordMember(Utf8JsonWriter w, FreeRecord r, ImmutableArray<DrawnRoute32> routes, ImmutableArray<DrawnLabel32> labels)
    {
        // The partition arrays appear only when non-empty, while the freePlacement object is
        // always written.
        if (!r.Partitions.IsDefaultOrEmpty)
        {
            FreePartitions(w, r.Partitions, routes, labels);
        }

        if (!r.Incoming.IsDefaultOrEmpty)
        {
            FreeIncoming(w, r.Incoming, routes, labels);
        }

        w.WriteStartObject("freePlacement");
        Str(w, "rule", r.Rule);
        w.WriteStartArray("runs");
        foreach (var run in r.Runs)
        {
            w.WriteStartObject();
            Str(w, "runId", run.Id);
            Str(w, "direction", run.Direction);
            w.WriteStartArray("members");
            foreach (var m in run.Members)
            {
                // CodeUnitText.Quote produces the complete JSON string literal, and
                // skipInputValidation lets the writer emit it as given.
                w.WriteRawValue(CodeUnitText.Quote(m), skipInputValidation: true);
            }

            w.WriteEndArray();
            w.WriteEndObject();
        }

        w.WriteEndArray();
        w.WriteEndObject();
    }

    private static void FreePartitions(Utf8JsonWriter w, ImmutableArray<MultiwayPartitionChoice> partitions, ImmutableArray<DrawnRoute32> routes, ImmutableArray<DrawnLabel32> labels)
    {
        w.WriteStartArray("multiwayPartitions");
        foreach (var p in partitions)
        {
            w.WriteStartObject();
            Str(w, "family", "multiway-partition/1");
            Str(w, "decisionId", p.Decision.Value);
            w.WriteStartArray("branches");
            foreach (var branch in p.Branches)
            {
                // The loop keeps the last route with the branch's edge id; that route's To node is
                // read below, so every branch edge must have a drawn route.
                DrawnRoute32? route = null;
                foreach (var r in routes)
                {
                    if (r.Id.Equals(branch.Edge))
                    {
                        route = r;
                    }
                }

                bool tree = false;
                bool labelled = false;
                foreach (var s in p.Sites)
                {
                    // The branch is part of a tree when any site marked as a tree has the branch's
                    // site.
                    tree |= s.Tree && s.Site == branch.Site;
                }

                foreach (var l in labels)
                {
                    labelled |= l.Id.Equals(branch.Edge);
                }

                w.WriteStartObject();
                Str(w, "edgeId", branch.Edge.Value);
                Str(w, "nodeId", route!.To.Value);
                Str(w, "site", branch.Site.ToString());
                if (tree)
                {
                    Str(w, "treeId", "MultiwaySplit:" + p.Decision.Value + ":" + branch.Site.ToString());
                }
                else
                {
                    w.WriteNull("treeId");
                }

                // A drawn label for the edge wins and is named by the edge id; otherwise the
                // branch caption is used, and with neither the label is null. MultiwayPartitions
                // has no caption fallback.
                if (labelled)
                {
                    Str(w, "label", branch.Edge.Value);
                }
                else if (branch.Caption != null)
                {
                    Str(w, "label", branch.Caption.Value);
                }
                else
                {
                    w.WriteNull("label");
                }

                w.WriteEndObject();
            }

            w.WriteEndArray();
            w.WriteStartArray("sites");
            foreach (var s in p.Sites)
            {
                w.WriteStartObject();
                Str(w, "site", s.Site.ToString());
                Str(w, "kind", s.Tree ? "tree" : "direct");
                w.WriteStartArray("members");
                foreach (var m in s.Members)
                {
                    w.WriteRawValue(CodeUnitText.Quote(m.Value), skipInputValidation: true);
                }

                w.WriteEndArray();
                if (s.Tree)
                {
                    Str(w, "treeId", "MultiwaySplit:" + p.Decision.Value + ":" + s.Site.ToString());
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
    /// Writes the same shape as IncomingPartitions, but finds routes and labels with plain loops;
    /// the last matching route is used, and its From node must exist.
    /// </summary>
    private static void FreeIncoming(Utf8JsonWriter w, ImmutableArray<IncomingPartitionChoice> partitions, ImmutableArray<DrawnRoute32> routes, ImmutableArray<DrawnLabel32> labels)
    {
        w.WriteStartArray("incomingPartitions");
        foreach (var p in partitions)
        {
            w.WriteStartObject();
            Str(w, "family", "incoming-groups/2");
            Str(w, "targetId", p.Target.Value);
            w.WriteStartArray("arrivals");
            foreach (var a in p.Arrivals)
            {
                DrawnRoute32? route = null;
                foreach (var r in routes)
                {
                    if (r.Id.Equals(a.Edge))
                    {
                        route = r;
                    }
                }

                bool labelled = false;
                foreach (var l in labels)
                {
                    labelled |= l.Id.Equals(a.Edge);
                }

                w.WriteStartObject();
                Str(w, "edgeId", a.Edge.Value);
                Str(w, "nodeId", route!.From.Value);
                Str(w, "site", a.Site.ToString());
                if (labelled)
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
                w.WriteStartArray("members");
                foreach (var m in g.Members)
                {
                    w.WriteRawValue(CodeUnitText.Quote(m.Value), skipInputValidation: true);
                }

                w.WriteEndArray();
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
    /// Exposes IncomingRecord so that free placement produces the same incoming-group records as
    /// materialization.
    /// </summary>
    internal static TreeRecord32 FreeBankRecord(TreeChoice t, ImmutableArray<DrawnRoute32> routes)
    {
        return Run.IncomingRecord(t, routes);
    }

    /// <summary>
    /// Exposes MultiwayRecord, which spends budget steps for each member pair and each walked leg.
    /// </summary>
    internal static TreeRecord32 FreeMultiwayRecord(TreeChoice t, ImmutableArray<DrawnRoute32> routes, StageBudget b)
    {
        return MultiwayRecord(t, routes, b);
    }

    /// <summary>
    /// With no record the JSON has only nodes, lanes, routes and labels; with a record it adds the
    /// free-placement members but never merge trees.
    /// </summary>
    internal static MaterializedDrawing Reference(ImmutableArray<DrawnNode32> nodes, ImmutableArray<DrawnRoute32> routes, ImmutableArray<DrawnLabel32> labels, ImmutableArray<DrawnLane32> lanes, Dyadic departure, FreeRecord? record)
    {
        var json = record == null
            ? Json(nodes, routes, labels, lanes)
            : Json(nodes, routes, labels, lanes, ImmutableArray<TreeRecord32>.Empty, null, null, record);
        return new MaterializedDrawing(nodes, routes, labels, lanes, departure, json, Sidecar(departure, ConventionProfile.R9));
    }
}
