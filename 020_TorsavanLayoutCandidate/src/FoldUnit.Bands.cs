using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

/// <summary>The fold unit's band streams: each band built as its own request under the sides its
/// turn edges hold, the near-side check a retained band layout must pass, and one composition
/// attempt for the stream.</summary>
public sealed partial class FoldUnit
{
    /// <summary>Band layout choices skipped because they failed the near-side check.</summary>
    private int NearSideSkipped { get; set; }

    /// <summary>The band stream of one slice of the chain, made once per slice, direction and
    /// port pair. A turn edge holds its exit's side toward the next band (Right, or Bottom under
    /// flow ports) and its entry's side toward the previous band (Left, or Top under flow ports),
    /// in the band's own frame.</summary>
    private BandStream StreamOf(List<NodeId> nodes, bool reversed, bool ingress, bool egress, StageBudget b)
    {
        var ports = (ingress ? "flow" : "side") + "/" + (egress ? "flow" : "side");
        var key = string.Join(",", nodes.Select(n => n.Value)) + (reversed ? " -" : " +") + " " + ports;
        if (_streams.TryGetValue(key, out var known)) return known;
        var members = nodes.ToHashSet();
        var reserved = new List<(NodeId, Side)>();
        var inside = new List<EdgeSpec>();
        foreach (var e in _req.Edges)
        {
            b.Step();
            bool from = members.Contains(e.From), to = members.Contains(e.To);
            if (from && to) inside.Add(e);
            else if (from) reserved.Add((e.From, egress ? Side.Bottom : Side.Right));
            else if (to) reserved.Add((e.To, ingress ? Side.Top : Side.Left));
        }
        var analysis = _req.Analysis is null ? null : StructuralAnalyzer.Analyze(
            nodes, inside.Select(e => (e.Id, e.From, e.To)).ToList(), b);
        var request = new DomainRequest(_req.Map, [.. _req.Nodes.Where(n => members.Contains(n.Id))], _req.Lanes,
            [.. inside], _req.Capability, analysis, _req.OpenDegree);
        var adapted = _adapted with { Request = request, Loose = null };
        var view = Original(b).For(reserved, ports);
        var stream = new BandStream(nodes, reversed, adapted, view,
            StructuralProducer.ArrangementCount(adapted, _ctx, _profile, view));
        _streams[key] = stream;
        return stream;
    }

    /// <summary>The stream's retained band layout at index pick, building further arrangements
    /// until there is one, or null when the arrangements run out.</summary>
    private (BandLayout, string)? Retained(BandStream s, int pick, StageBudget b)
    {
        while (s.Retained.Count <= pick && !s.Exhausted)
        {
            b.Step();
            var slot = new ProposalSlot(_spacing, GapAlternative.Gmin, SpacingPolicy.PerPairMinimum, s.Cursor++, 0);
            var built = StructuralProducer.Build(
                s.Adapted, _ctx, slot, b,
                null, _profile, true, s.View,
                out var layout, true, true, true, true, true, true, false, false, false, null, EntrySide, true, true, true,
                false, false, false, null, true, true, true, true, true, true, true, null);
            if (built.Outcome == "Interrupted")
                throw new StageBudget.StopException(StagePhase.Factory, b.Cancellation.IsCancellationRequested
                    ? StageStop.Cancelled : StageStop.BudgetExhausted);
            // A band that bends under a licence is not retained, as on the shared column tracks.
            if (built.Envelope is null || layout is null || layout.Licensed) continue;
            s.Built++;
            var local = LocalRefusal(s.Nodes, layout, b);
            if (local is null && SpanScreen && Sub(LocalBox(s.Nodes, layout, b).MaxY, LocalBox(s.Nodes, layout, b).MinY) > _body)
                local = "the band's flow span passes the body " + _body.ToFractionString();
            if (local is not null)
            {
                s.RefusedLocally++;
                if (s.FirstLocal.Length == 0) s.FirstLocal = "arrangement " + Inv.S(slot.Arrangement) + ": " + local;
                continue;
            }
            s.RetainedSlots.Add(slot);
            s.Retained.Add((layout, "band proposal " + Inv.S(slot.Arrangement)));
        }
        return pick < s.Retained.Count ? s.Retained[pick] : null;
    }

    /// <summary>A turn edge leaves its exit by the side toward the next band and lands on its
    /// entry by the side toward the previous band; nothing of the band may lie across that
    /// stretch, from the node to the band layout's edge on that side. Returns the first
    /// blocking, or null.</summary>
    private string? NearSideRefusal(int band, List<NodeId> nodes, BandLayout layout,
        List<EdgeSpec> outgoing, List<EdgeSpec> incoming, StageBudget b)
    {
        var box = LocalBox(nodes, layout, b);
        foreach (var (e, node, toward) in outgoing.Select(e => (e, e.From, +1)).Concat(incoming.Select(e => (e, e.To, -1))))
        {
            var (cx, cy) = layout.Centres[node];
            var (hw, _) = HalfOf(node);
            var lo = toward > 0 ? Add(cx, hw) : box.MinX;
            var hi = toward > 0 ? box.MaxX : Sub(cx, hw);
            foreach (var other in nodes)
            {
                b.Step();
                if (other.Equals(node)) continue;
                var (ox, oy) = layout.Centres[other];
                var (ow, oh) = HalfOf(other);
                if (Sub(oy, oh) <= cy && cy <= Add(oy, oh) && Sub(ox, ow) < hi && Add(ox, ow) > lo)
                    return "the " + (toward > 0 ? "exit of " : "entry of ") + e.Id.Value + " at " + node.Value
                        + " faces node " + other.Value + " on the side toward band " + Inv.S(band + toward);
            }
            foreach (var (id, route) in layout.Routes)
                for (int s = 0; s + 1 < route.Count; s++)
                {
                    b.Step();
                    var (ax, ay) = route[s];
                    var (qx, qy) = route[s + 1];
                    if (Min(ay, qy) <= cy && cy <= Max(ay, qy) && Min(ax, qx) < hi && Max(ax, qx) > lo)
                        return "the " + (toward > 0 ? "exit of " : "entry of ") + e.Id.Value + " at " + node.Value
                            + " faces the ink of " + id.Value + "#" + Inv.S(s) + " on the side toward band " + Inv.S(band + toward);
                }
        }
        return null;
    }

    /// <summary>Why no retained proposal of the band could be composed under the near-side check.</summary>
    private string NearSideNone(int band, BandStream s, List<EdgeSpec> outgoing, List<EdgeSpec> incoming, StageBudget b)
    {
        b.Step();
        return "band " + Inv.S(band) + ": none of its " + Inv.S(s.Retained.Count) + " retained band proposal(s) leaves the near side free for "
            + string.Join(",", outgoing.Concat(incoming).Select(e => e.Id.Value));
    }

    /// <summary>The slot of the stream's candidate at place.</summary>
    internal ProposalSlot SlotOf(FoldComposition c, int place) =>
        new(_spacing, GapAlternative.Gmin, SpacingPolicy.PerPairMinimum, c.Index, place);

    /// <summary>One composition of the port vector and band tuple: the composed candidate; or the
    /// band whose retained proposals ran out; or the refusal's outcome and detail.</summary>
    internal (FoldComposed? Composed, int Exhausted, string? Outcome, string Detail) Attempt(FoldComposition c,
        ProposalSlot slot, SortedDictionary<string, string> diag, StageBudget b, bool[] ports, int[] picks)
    {
        try
        {
            return (ComposeCore(c, slot, diag, b, ports, picks), -1, null, "");
        }
        catch (Beyond x)
        {
            return (null, x.Band, x.Reason is null ? "FoldBandLayoutNotFound" : "FoldNearSide", x.Message);
        }
        catch (Refused r)
        {
            return (null, -1, r.Outcome, r.Message);
        }
    }
}
