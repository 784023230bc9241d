/*
 * Turns a fold plan's composed geometry (node centres, routes, label boxes, edge sides) into a
 * structural proposal envelope, or throws Refused. Bind first ranks nodes within each band and
 * builds a candidate from edge, track-gap and label choices. It then reads that candidate's pair
 * rows to pick a separation or crossing permission for each pair and builds again. Finally it
 * classifies each edge against the declared returns, pins node centres and interior tracks as
 * metric restrictions, and binds the envelope. Stop turns an interrupted build into a
 * StageBudget.StopException so cancellation stays distinct from refusal.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

/// <summary>The structural generator's fold branch.</summary>
public sealed partial class FoldUnit
{
    /// Build an envelope or refuse; cancellation surfaces distinctly from a refusal.
    private ProposalEnvelope Bind(
        Dictionary<Model.Identity.NodeId, (Dyadic X, Dyadic Y)> centres,
        Dictionary<EdgeId, List<(Dyadic X, Dyadic Y)>> routes,
        Dictionary<EdgeId, (Dyadic X0, Dyadic Y0, Dyadic X1, Dyadic Y1, int Placement, Dyadic NodeGap)> labels,
        Dictionary<EdgeId, (Side FromSide, Side ToSide)> places, Dictionary<NodeId, int> bandOf, int[] signs,
        FoldPlan plan, List<TreeChoice> trees, StageBudget b, List<PairChoice> pairs)
    {
        var rank = new Dictionary<NodeId, int>();
        var frame = _req.Map;

        // Ranks are dense order positions inside a band, ordered in the band's direction.
        for (var band = 0; band < signs.Length; band++)
        {
            // Nodes sharing a Y share a rank: with sign -1 and Ys 5, 2, 5, the distinct descending
            // order is [5, 2], giving ranks 0, 1, 0.
            var order =
                (from kv in centres where bandOf[kv.Key] == band select kv.Value.Y)
                .Distinct().OrderBy(v => v, Comparer<Dyadic>.Create((x, y) => signs[band] * x.CompareTo(y))).ToList();
            foreach (var (id, c) in centres)
                if (bandOf[id] == band) rank[id] = order.IndexOf(c.Y);
        }

        var rankList = rank.Select(kv => (kv.Key, kv.Value)).ToList();
        // Planned extents and rank cells (TurnShapes's sibling PlannedExtents) read the composed geometry.
        var extents = new PlannedExtents { bandOf = bandOf, signs = signs, rank = rank, centres = centres, unit = this, routes = routes, labels = labels };
        // Nodes are grouped by the extents' cell key, and each group is ordered by OrderedCell to
        // give the lane order.
        var laneOrder = _req.Nodes.GroupBy(extents.CellKey).Select(extents.OrderedCell).ToList();

        var choices = new List<EdgeChoice>();
        var gaps = new List<TrackGap>();
        var labelChoices = new List<LabelChoice>();
        var words = new Dictionary<EdgeId, RouteWord>();
        // Ordinal id order makes the choice, gap and label lists independent of input edge order.
        foreach (var e in _req.Edges.OrderBy(e => e.Id, EdgeId.Ordinal))
        {
            b.Step();
            var (fs, ts) = places[e.Id];
            PlaceMap.ToPhysical(frame, fs).TryGetValue(out var fp);
            PlaceMap.ToPhysical(frame, ts).TryGetValue(out var tp);
            var route = routes[e.Id];
            // WordOf returns null for any zero-length or diagonal segment, so such a route refuses
            // here instead of reaching the candidate.
            var word = WordOf(route) ?? throw new Refused("FoldRouteWordMalformed", "edge " + e.Id.Value + " has a zero-length or diagonal segment");
            words[e.Id] = word;
            choices.Add(new EdgeChoice(e.Id, fp, tp, word));

            // One gap per segment, id built from edge and index; for example, segment 1 of edge
            // "e3" becomes "g:e3#1".
            for (var s = 0; s < word.Segments; s++)
                gaps.Add(new TrackGap("g:" + e.Id.Value + "#" + Inv.S(s), word.Steps[s].TrackAxis,
                    ImmutableCollectionsMarshal.AsImmutableArray(new[] { Refs.Segment(e.Id, s) })));

            // Only edges with a composed label box get a LabelChoice, always with the fixed values
            // 1 and Zero.
            if (labels.TryGetValue(e.Id, out var lb))
                labelChoices.Add(new LabelChoice(e.Id, lb.Placement, lb.NodeGap, 1, Zero));
        }

        // This build carries no separations or permissions; it exists so PairUniverse can
        // enumerate the pair rows the final build must resolve.
        var firstBuild = Candidate.Create(_req, rankList, laneOrder, choices, gaps, [], [], [], labelChoices, b, _spacing, ConventionProfile.R9, trees.Count > 0 ? trees : null, pairs: (pairs.Count > 0 ? pairs : null));
        // Stop runs before the null check so an interruption surfaces as a stop, not as
        // CandidateRefused.
        Stop(firstBuild, b);
        if (firstBuild.Candidate is null)
            throw new Refused("CandidateRefused", firstBuild.Refusal + " " + firstBuild.Detail);

        var seps = new List<SeparationChoice>();
        var perms = new List<CrossingPermission>();
        foreach (var (A, B, pr) in PairUniverse.Rows(firstBuild.Candidate))
        {
            var node = pr == PairRow.NodeNode;
            // Node–node pairs are always resolved; other rows only when PairRows says they need a
            // separation choice.
            if (!node && !PairRows.NeedsSeparationChoice(pr)) continue;
            b.Step();

            SeparationChoice? made = null;
            // The four directions are tried in this fixed order, and the first whose free space
            // reaches the gap wins. With beyond, B must lie past A: if A spans [0,4] and B spans
            // [10,12] with gap 3, the limit is 6 and Y-beyond is chosen.
            foreach (var (ax, beyond) in (ReadOnlySpan<(Axis, bool)>)
                [(Axis.Y, true), (Axis.Y, false), (Axis.X, true), (Axis.X, false)])
            {
                // Node pairs use NodeGap; every other pair uses the convention's stated clearance
                // on that axis.
                var gap = node ? NodeGap : Convention.StatedClearance(firstBuild.Candidate, A!, B!, ax).Value;
                (Dyadic Lo, Dyadic Hi) ba = extents.Extent(A!, ax), bb = extents.Extent(B!, ax);
                var limit = beyond ? Sub(bb.Lo, ba.Hi) : Sub(ba.Lo, bb.Hi);
                if (limit >= gap) { made = new SeparationChoice(A!, B!, ax, beyond); break; }
            }

            if (made is not null) { seps.Add(made); continue; }
            // Perpendicular segment pairs that cannot be separated may cross; any other
            // unseparated row refuses.
            if (pr == PairRow.SegmentSegmentPerpendicular)
                perms.Add(new CrossingPermission((SegmentRef)A!.Id, (SegmentRef)B!.Id));
            else
                throw new Refused("PlannedClearanceViolated",
                    "the composed geometry separates no side of " + A + ", " + B + " (" + pr + ")");
        }

        // The second build adds the separations and permissions found above; its candidate is the
        // one bound into the envelope.
        var finalBuild = Candidate.Create(_req, rankList, laneOrder, choices, gaps, seps, perms, [], labelChoices, b, _spacing, ConventionProfile.R9, trees.Count > 0 ? trees : null, pairs: (pairs.Count > 0 ? pairs : null));
        Stop(finalBuild, b);
        if (finalBuild.Candidate is null)
            throw new Refused("CandidateRefused", finalBuild.Refusal + " " + finalBuild.Detail);

        var commits = new List<EdgeCommitment>();
        var evidence = new List<ReturnEvidence>();
        foreach (var e in _req.Edges.OrderBy(e => e.Id, EdgeId.Ordinal))
        {
            b.Step();
            var isReturn = _returns.Contains(e.Id);
            // Edges between bands count as forward; within a band, a lower target rank is a
            // return. For example, rank 2 to rank 0 gives Return.
            var rel = bandOf[e.From] != bandOf[e.To]
                ? EdgeRelation.Forward
                : Math.Sign(rank[e.To].CompareTo(rank[e.From])) switch
                {
                    < 0 => EdgeRelation.Return, 0 => EdgeRelation.SameRow, _ => EdgeRelation.Forward,
                };
            // Geometry and declared returns must agree in both directions, so either mismatch
            // refuses.
            if (rel == EdgeRelation.Return && !isReturn) throw new Refused("ForwardEdgeAgainstFlow", "forward edge " + e.Id.Value + " would end in an earlier row of its band");
            if (isReturn && rel != EdgeRelation.Return) throw new Refused("UnsupportedReturnShape", "return " + e.Id.Value + " would not end in an earlier row of its band");
            // The flag is true only for single-segment routes.
            commits.Add(new EdgeCommitment(e.Id, rel, words[e.Id].Segments == 1));
            if (isReturn)
                evidence.Add(new ReturnEvidence(e.Id,
                    _req.Analysis.Returns.First(r => r.Edge.Equals(e.Id)).Header, "dominators:" + _req.Analysis.Rule));
        }

        // Each node's centre and each interior track is pinned to its composed value; the terminal
        // steps of a route are left free.
        var restr = new List<MetricRestriction>();
        // Both axes of every centre are pinned to the composed value, measured from the origin.
        foreach (var n in _req.Nodes)
        {
            restr.Add(new MetricRestriction("translated-content", Axis.X,
                new MetricTerm(MetricTermKind.NodeCentre, n.Id, null), MetricTerm.Origin, centres[n.Id].X));
            restr.Add(new MetricRestriction("translated-content", Axis.Y,
                new MetricTerm(MetricTermKind.NodeCentre, n.Id, null), MetricTerm.Origin, centres[n.Id].Y));
        }

        foreach (var e in _req.Edges.OrderBy(e => e.Id, EdgeId.Ordinal))
        {
            var w = words[e.Id];
            var pts = routes[e.Id];
            // Only tracks 1 through Segments-2 are pinned; a 4-segment route pins tracks 1 and 2,
            // and routes with two or fewer segments pin none.
            for (var s = 1; s + 1 < w.Segments; s++)
                restr.Add(new MetricRestriction("fold-track", w.Steps[s].TrackAxis,
                    new MetricTerm(MetricTermKind.Track, null, e.Id, s), MetricTerm.Origin,
                    w.Steps[s].TrackAxis == Axis.X ? pts[s].X : pts[s].Y));
        }

        // Evidence, commitments and restrictions gathered above are bound with the final candidate
        // and the profile's policy and checker.
        var env = ProposalEnvelope.Bind(ProposalFamilies.Structural, finalBuild.Candidate, _adapted.Sizes,
            StructuralProducer.PolicyOf(_profile), plan, null, evidence, commits, HardInputs.None, restr,
            StructuralProducer.CheckerOf(_profile));

        if (env.Envelope is null) throw new Refused("EnvelopeRefused", env.Refusal + " " + env.Detail);
        return env.Envelope;
    }

    private static void Stop(CandidateOutcome outcome, StageBudget b)
    {
        // The cancellation token decides whether the interruption is reported as Cancelled or
        // BudgetExhausted.
        if (outcome.Refusal == CandidateRefusal.Interrupted)
            throw new StageBudget.StopException(StagePhase.Factory, b.Cancellation.IsCancellationRequested ? StageStop.Cancelled : StageStop.BudgetExhausted);
    }

    // The word a geometric route carries; zero-length segments and diagonals do not belong to
    // this branch, so they refuse rather than being guessed at.
    private static RouteWord? WordOf(List<(Dyadic X, Dyadic Y)> pts)
    {
        var steps = new List<string>();
        // Each consecutive point pair yields one step; a single point yields an empty word string.
        for (var s = 0; s + 1 < pts.Count; s++)
        {
            var (ax, ay) = pts[s]; var (bx, by) = pts[s + 1];
            // For example, [(0,0),(3,0),(3,2)] yields "+X +Y".
            if (ay == by && ax != bx) steps.Add(bx > ax ? "+X" : "-X");
            else if (ax == bx && ay != by) steps.Add(by > ay ? "+Y" : "-Y");
            else return null;
        }

        return RouteWord.Parse(string.Join(" ", steps));
    }
}
