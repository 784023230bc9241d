/*
 * Builds a LooseTwoScene from an admitted context whose loose-bands/2 binding puts each loose
 * component in band 0, before the lanes, or in the other band, after them. Build runs Analyse
 * again and returns null with a detail string when the binding is missing, the analysis refuses,
 * or a bound band is not one the analysis offers. It then measures loose nodes and edge labels and
 * sets each band's thickness from its widest component along the stacking axis. Both bands are cut
 * off the pool, which leaves the lane rectangle. Attached components are grouped by neighbour and
 * unattached ones are ordered into runs per band, and all of this goes to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

// The concrete scene for an admitted loose-bands/2 band assignment. Building binds
// the geometry: each band takes its extent from the pool's stacking edges, and the
// lanes keep what is left between them.
public sealed partial class LooseTwoScene
{
    /// <summary>
    /// Every refusal returns null and puts the refusal kind at the start of detail. The budget is
    /// charged for each loop step and for each sized allocation made below.
    /// </summary>
    internal static LooseTwoScene? Build(AdmittedContext context, FrameMap map, IReadOnlyList<NodeSpec> laneNodes, IReadOnlyList<NodeSpec> looseNodes,
        IReadOnlyList<EdgeSpec> looseEdges, Rect<Slide> pool, StageBudget budget, out string detail)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(laneNodes);
        ArgumentNullException.ThrowIfNull(looseNodes);
        ArgumentNullException.ThrowIfNull(looseEdges);
        ArgumentNullException.ThrowIfNull(budget);
        // detail is assigned up front so that every return path leaves it set; on success it stays
        // empty.
        detail = "";
        var binding = context.LooseTwo;
        if (binding is null) { detail = "LooseBandExhausted: the context binds no loose-bands/2 band assignment"; return null; }
        // The analysis is worked out again here. Its parallel handling is switched on only when
        // the binding carries a Parallel value.
        var analysis = Analyse(context, budget, binding.Parallel is not null);
        if (analysis.Refusal is not null) { detail = analysis.Detail; return null; }
        var assigned = binding.Bands;
        // Bands are indexed by component index, so the binding must hold exactly one entry for
        // each analysed component.
        if (assigned.Length != analysis.Components.Length)
            { detail = $"LooseBandExhausted: the context binds {Inv.S(assigned.Length)} bands for {Inv.S(analysis.Components.Length)} components"; return null; }
        foreach (var component in analysis.Components)
        {
            budget.Step();
            // A component offers one or two bands. The bound band must equal Options[0], or
            // Options[1] when a second option exists. For example, options [1] with bound band 0
            // is refused.
            if (assigned[component.Index] != component.Options[0] &&
                (component.Options.Length < 2 || assigned[component.Index] != component.Options[1]))
                { detail = $"LooseBandExhausted: the context binds band {Inv.S(assigned[component.Index])} to component {Inv.S(component.Index)}, which the analysis does not offer it"; return null; }
        }
        var request = context.Request;
        // Each table reads every record of its family exactly once.
        var sizes = InputSized.ImmutableMap<NodeId, (ShapeKind Kind, Size<Slide> Size, Dyadic FontPt, long? LineCount)>(budget, looseNodes.Count, "looseTwo.sizes");
        foreach (var node in looseNodes)
        {
            budget.Step();
            // Measurements are looked up by the raw id value, while font sizes come from the
            // request keyed by NodeId.
            var measured = context.Nodes[node.Id.Value];
            // The front door validated this size before the context existed.
            Size<Slide>.Create(measured.Width!.Value, measured.Height!.Value).TryGetValue(out var size);
            sizes[node.Id] = (node.Kind, size, request.Nodes[node.Id].FontPt, (long)measured.LineCount);
        }
        var labelSizes = InputSized.ImmutableMap<EdgeId, (EdgeSpec Edge, Size<Slide>? Label, Dyadic? FontPt)>(budget, looseEdges.Count, "looseTwo.edgeLabels");
        foreach (var edge in looseEdges)
        {
            budget.Step();
            Size<Slide>? label = null;
            Dyadic? pt = null;
            // Unlabelled edges keep a null label size and a null font, so the extent code below
            // skips them.
            if (edge.HasLabel)
            {
                var measured = context.Labels[edge.Id.Value];
                Size<Slide>.Create(measured.Width!.Value, measured.Height!.Value).TryGetValue(out var labelSize);
                label = labelSize;
                pt = request.Edges[edge.Id].LabelFontPt;
            }
            labelSizes[edge.Id] = (edge, label, pt);
        }
        // When stacking is true the bands stack along x and a band's thickness is measured in
        // widths; otherwise it is measured in heights.
        bool stacking = StackingIsX(map);
        var innerA = Dyadic.Zero;
        var innerB = Dyadic.Zero;
        // Parallel groups are computed only when the analysis enables parallel handling. Otherwise
        // the empty map leaves the grouped branches below with no effect.
        var grouped = analysis.Parallel ? ParallelGroups(analysis, map, sizes, labelSizes, budget) : ImmutableDictionary<EdgeId, ParallelGroup>.Empty;
        var loopA = Dyadic.Zero;
        var longestA = Dyadic.Zero;
        var loopB = Dyadic.Zero;
        var longestB = Dyadic.Zero;
        foreach (var component in analysis.Components)
        {
            // A member and a link are each seen once.
            budget.Charge(1 + component.Members.Length + component.Links.Length);
            // parallel becomes the component's thickness across the stacking axis: the largest
            // member or label extent on that axis.
            var parallel = Dyadic.Zero;
            foreach (var node in component.Members)
                parallel = Max(parallel, stacking ? sizes[node].Size.Width : sizes[node].Size.Height);
            // When the component has parallel edges, only the labels on its chain count; otherwise
            // every link label counts.
            foreach (var edge in component.Parallel.IsDefaultOrEmpty ? component.Links : component.Chain)
                if (labelSizes[edge].Label is { } label)
                    parallel = Max(parallel, stacking ? label.Width : label.Height);
            var outerAlong = stacking ? Half(parallel) : Half(parallel);
            var gapAligned = Half(parallel);
            // Grouped chain edges can widen the loop and the inner chunk beyond half the
            // thickness.
            foreach (var edge in component.Chain)
                if (grouped.TryGetValue(edge, out var group))
                {
                    outerAlong = Max(outerAlong, group.Outer);
                    gapAligned = Max(gapAligned, group.Inner);
                }
            // Band 0 is the low-edge band before the lanes, and any other value is the band after
            // them. Each band keeps the maximum over its components.
            if (assigned[component.Index] == 0)
            {
                innerA = Max(innerA, parallel);
                loopA = Max(loopA, outerAlong);
                longestA = Max(longestA, gapAligned);
            }
            else
            {
                innerB = Max(innerB, parallel);
                loopB = Max(loopB, outerAlong);
                longestB = Max(longestB, gapAligned);
            }
        }
        // With grouped edges a band takes its loop plus its longest inner chunk;
        // otherwise each band's loop is half its parallel extent.
        if (!grouped.IsEmpty)
        {
            // For example, loopA 3 and longestA 2 give innerA 5, which replaces the thickness
            // maximum found above.
            innerA = Add(loopA, longestA);
            innerB = Add(loopB, longestB);
        }
        else
        {
            // Without groups, an innerA of 6 gives loopA 3.
            loopA = Half(innerA);
            loopB = Half(innerB);
        }
        var pad = LooseBands.LaneGap;
        // An empty band takes no space at all, not even the lane gap. A nonempty band adds
        // LaneGap, so innerA 5 with LaneGap g gives outerA 5 + g.
        var outerA = innerA.IsZero ? Dyadic.Zero : Add(innerA, pad);
        var outerB = innerB.IsZero ? Dyadic.Zero : Add(innerB, pad);
        // A nonempty band with no positive rectangle between the lanes and the pool
        // is OuterBandSpaceShortage.
        budget.Step();
        var lowEdge = stacking ? pool.MinX : pool.MinY;
        var highEdge = stacking ? pool.MaxX : pool.MaxY;
        // For example, a pool from 0 to 10 with outerA 3 and outerB 2 tests 3 >= 8, which passes
        // and leaves lanes from 3 to 8. Equality is refused because the residual would have zero
        // extent.
        if (Add(lowEdge, outerA) >= Sub(highEdge, outerB))
            { detail = $"OuterBandSpaceShortage: the band before the lanes takes {outerA.ToFractionString()} and the band after them {outerB.ToFractionString()} of the pool's stacking extent {lowEdge.ToFractionString()} to {highEdge.ToFractionString()}, which leaves no positive residual lane rectangle"; return null; }
        // Only the stacking axis shrinks; the other axis keeps the full span of the pool.
        var residual = stacking
            ? Rect<Slide>.Spanning(new(Add(pool.MinX, outerA), pool.MinY), new(Sub(pool.MaxX, outerB), pool.MaxY))
            : Rect<Slide>.Spanning(new(pool.MinX, Add(pool.MinY, outerA)), new(pool.MaxX, Sub(pool.MaxY, outerB)));
        var everyCount = laneNodes.Count + looseNodes.Count;
        var combined = InputSized.List<NodeSpec>(budget, everyCount, "looseTwo.everyNode");
        // Lane nodes and loose nodes are merged into one sequence and sorted by SpecOrder.
        budget.Charge(everyCount + SortWork(everyCount));
        foreach (var node in laneNodes) combined.Add(node);
        foreach (var node in looseNodes) combined.Add(node);
        combined.Sort(SpecOrder);
        var ordered = InputSized.Builder<NodeSpec>(budget, everyCount, "looseTwo.sizedNodes");
        ordered.AddRange(combined);
        var attached = InputSized.Builder<LooseTwoComponent>(budget, analysis.Components.Length, "looseTwo.attached");
        var attachedSize = 0L;
        var attachedLinks = 0L;
        foreach (var component in analysis.Components)
        {
            budget.Step();
            // attachedSize and attachedLinks count members and links over attached components
            // only.
            if (component.Attached)
            {
                attached.Add(component);
                attachedSize += component.Members.Length;
                attachedLinks += component.Links.Length;
            }
        }
        // The attached components on each neighbour, and each neighbour's half
        // extents in plan.
        var onNeighbour = InputSized.Map<NodeId, List<int>>(budget, attached.Count, "looseTwo.onNeighbour", NodeId.Ordinal);
        var neighbourHalves = InputSized.ImmutableMap<NodeId, (Dyadic Across, Dyadic Along)>(budget, attached.Count, "looseTwo.neighbourHalves");
        for (int index = 0; index < attached.Count; index++)
        {
            budget.Step();
            var neighbour = attached[index].Neighbour;
            // The first component seen on a neighbour creates its sharing list and records the
            // neighbour's half sizes. Later components on that neighbour only append their
            // attached index.
            if (!onNeighbour.TryGetValue(neighbour, out var sharing))
            {
                onNeighbour[neighbour] = sharing = [];
                var measured = context.Nodes[neighbour.Value];
                Size<Slide>.Create(measured.Width!.Value, measured.Height!.Value).TryGetValue(out var size);
                // The neighbour's size is passed through map.ToPlan, so the halves are in plan
                // coordinates: Across from the width and Along from the height.
                var plan = map.ToPlan(size);
                neighbourHalves[neighbour] = (Half(plan.Width), Half(plan.Height));
            }
            sharing.Add(index);
        }
        var peersBuilder = InputSized.Builder<ImmutableArray<int>>(budget, attached.Count, "looseTwo.peers");
        for (int index = 0; index < attached.Count; index++)
        {
            // Peers are indices into attached, not component indices. For example, attached
            // components on neighbours n, m and n give peers [2], [] and [0].
            var sharing = onNeighbour[attached[index].Neighbour];
            budget.Charge(1 + sharing.Count);
            var builder = InputSized.Builder<int>(budget, sharing.Count, "looseTwo.peerList");
            foreach (int peer in sharing)
                if (peer != index) builder.Add(peer);
            peersBuilder.Add(builder.ToImmutable());
        }
        var hintByNode = InputSized.Map<NodeId, Dyadic>(budget, analysis.Nodes.Length, "looseTwo.hints", NodeId.Ordinal);
        foreach (var node in analysis.Nodes)
        {
            budget.Step();
            // Only the plan-space Y of each hint is kept; it orders the groups and runs below.
            hintByNode[node.Id] = map.ToPlan(node.Hint).Y;
        }
        var unattached = InputSized.List<(Dyadic Hint, NodeId First, int Component, int Band)>(budget, analysis.Components.Length, "looseTwo.unattached");
        foreach (var component in analysis.Components)
        {
            budget.Step();
            // An unattached component is keyed by its first member's hint and id, together with
            // its component index and its band.
            if (!component.Attached) unattached.Add((hintByNode[component.Members[0]], component.Members[0], component.Index, assigned[component.Index]));
        }
        budget.Charge(SortWork(unattached.Count));
        unattached.Sort(RunOrder);
        var runsLower = InputSized.Builder<int>(budget, unattached.Count, "looseTwo.runsBefore");
        var runsUpper = InputSized.Builder<int>(budget, unattached.Count, "looseTwo.runsAfter");
        // runsLower and runsUpper hold component indices in RunOrder, for band 0 and for the other
        // band.
        foreach (var entry in unattached)
            (entry.Band == 0 ? runsLower : runsUpper).Add(entry.Component);
        var bands = ImmutableArray.Create(ImmutableArray<NodeId>.Empty, ImmutableArray<NodeId>.Empty);
        var firstOrdinals = new OrdinalVector(ImmutableArray<int>.Empty);
        var hintGapsOut = ImmutableArray<int>.Empty;
        var gapRunsOut = ImmutableArray<int>.Empty;
        var firstBandGroupCount = 0;
        // Band group ordering is built only when there are at least two neighbour groups, or one
        // group plus an unattached run. Otherwise the bands stay as two empty arrays and the
        // ordinal and gap outputs stay empty.
        if (analysis.Groups.Length >= 2 || (analysis.Groups.Length >= 1 && unattached.Count > 0))
        {
            // A band's neighbour groups in the order the optimisation holds them,
            // bands lower first.
            var bandsBuilder = InputSized.Builder<ImmutableArray<NodeId>>(budget, 2, "looseTwo.bandGroups");
            var firstOrderBuilder = InputSized.Builder<int>(budget, attached.Count + unattached.Count, "looseTwo.firstOrder");
            ImmutableArray<int>.Builder? hintGaps = null;
            ImmutableArray<int>.Builder? gapRunsBuilder = null;
            if (unattached.Count > 0)
            {
                hintGaps = InputSized.Builder<int>(budget, analysis.Components.Length, "looseTwo.hintGaps");
                // hintGaps is indexed by component index. An entry stays -1 for a component that
                // gets no gap, such as an attached component or a run on a band with no groups.
                for (int stale = 0; stale < analysis.Components.Length; stale++) hintGaps.Add(-1);
                gapRunsBuilder = InputSized.Builder<int>(budget, unattached.Count, "looseTwo.gapRuns");
            }
            // Both bands are always visited, so bandsBuilder fills exactly its capacity of two.
            foreach (int band in new[] { 0, 1 })
            {
                // The lowest hint of the band's attached components per neighbour.
                var neighbourHint = InputSized.Map<NodeId, Dyadic>(budget, attached.Count, "looseTwo.groupHints", NodeId.Ordinal);
                var bandGroupOrder = InputSized.List<(Dyadic Hint, NodeId Neighbour)>(budget, attached.Count, "looseTwo.groupOrder");
                foreach (var entry in attached)
                {
                    budget.Charge(1 + entry.Members.Length);
                    if (assigned[entry.Index] != band) continue;
                    var lowest = hintByNode[entry.Members[0]];
                    foreach (var member in entry.Members) lowest = Min(lowest, hintByNode[member]);
                    // A neighbour's hint is the lowest hint over every member of every component
                    // in this band that is attached to it.
                    neighbourHint[entry.Neighbour] = neighbourHint.TryGetValue(entry.Neighbour, out var seen) ? Min(seen, lowest) : lowest;
                }
                foreach (var (neighbour, lowest) in neighbourHint)
                {
                    budget.Step();
                    bandGroupOrder.Add((lowest, neighbour));
                }
                budget.Charge(SortWork(bandGroupOrder.Count));
                bandGroupOrder.Sort(GroupOrder);
                var bandGroup = InputSized.Builder<NodeId>(budget, bandGroupOrder.Count, "looseTwo.bandGroup");
                foreach (var entry in bandGroupOrder) bandGroup.Add(entry.Neighbour);
                bandsBuilder.Add(bandGroup.MoveToImmutable());
                // Group ordinals are written only for bands with two or more groups, as ranks 0 to
                // n-1 in GroupOrder. firstBandGroupCount sums the group counts of those bands.
                if (bandGroupOrder.Count >= 2)
                {
                    for (int group = 0; group < bandGroupOrder.Count; group++) firstOrderBuilder.Add(group);
                    firstBandGroupCount += bandGroupOrder.Count;
                }
                if (bandGroupOrder.Count != 0 && hintGaps is not null)
                    foreach (int index in band == 0 ? runsLower : runsUpper)
                    {
                        var attachment = analysis.Components[index];
                        budget.Charge(1 + attachment.Members.Length + bandGroupOrder.Count);
                        var lowest = hintByNode[attachment.Members[0]];
                        foreach (var node in attachment.Members.Skip(1)) lowest = Min(lowest, hintByNode[node]);
                        int gap = 0;
                        // For example, group hints 1, 4 and 7 with a run whose lowest hint is 4
                        // give gap 1, because 4 is not strictly below 4.
                        foreach (var entry in bandGroupOrder) if (entry.Hint < lowest) gap++;
                        // Clutter counts strictly below the component's lowest hint.
                        hintGaps[index] = gap;
                        gapRunsBuilder!.Add(index);
                        // Each gapped run appends one 0 to the first-order list, after that band's
                        // group ranks.
                        firstOrderBuilder.Add(0);
                    }
            }
            bands = bandsBuilder.MoveToImmutable();
            firstOrdinals = new OrdinalVector(firstOrderBuilder.ToImmutable());
            if (hintGaps is not null) { hintGapsOut = hintGaps.MoveToImmutable(); gapRunsOut = gapRunsBuilder!.ToImmutable(); }
        }
        var nodeSizes = sizes.ToImmutable();
        var edgeLabelSizes = labelSizes.ToImmutable();
        // The key text is derived from the band assignment, both band thicknesses, the residual
        // rectangle and the measured node and label sizes.
        string key = KeyText(assigned, innerA, innerB, residual, nodeSizes, edgeLabelSizes, budget);
        // loopA and loopB are passed alongside innerA and innerB, so the scene keeps both each
        // band's loop and its full inner extent.
        return new(analysis, assigned, map, nodeSizes, edgeLabelSizes, pool, innerA, innerB, residual,
            ordered.ToImmutable(), attached.ToImmutable(), peersBuilder.ToImmutable(), neighbourHalves.ToImmutable(),
            runsLower.ToImmutable(), runsUpper.ToImmutable(), attachedSize, attachedLinks, key, bands, firstOrdinals,
            firstBandGroupCount, hintGapsOut, gapRunsOut, grouped, loopA, loopB);
    }
}
