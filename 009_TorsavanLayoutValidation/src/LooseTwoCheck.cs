/*
 * Validates a drawing against the loose-bands/2 construction, where nodes outside every lane sit
 * in a band before the first lane or after the last. Domain and Rules both rebuild the loose
 * components from the request through Components, which groups loose nodes by union-find, orders
 * each as a directed path and reads its single attachment. Domain compares these components with
 * the context's bound bands. Rules builds a Scene that indexes the drawing by id and runs its
 * checks in a fixed order: lane extent, membership, bands, links, attachments, flow placement. The
 * later checks skip components that Bands could not place, and every pass charges the shared
 * meter.
 */
namespace Torsavan.Layout.Validation;

using System.Collections.Immutable;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

/// <summary>
/// Checks a drawing against version two of the <c>loose-bands</c> construction,
/// reading the geometry through the bands the context bound:
///   1. Membership, measured from the geometry on the stacking axis.
///   2. Bands: each loose component an ordered path in the band before the
///      first lane or after the last, its members and link labels on the
///      band's centre line, the lanes starting or ending eight past the
///      band's content.
///   3. Links: every link between members of one band a straight segment
///      between facing sides.
///   4. Attachments: one edge joining a lane node in the first or last lane
///      to an end of its component, straight from the neighbour's side facing
///      the band or bent once from its flow-end or flow-start side, never bent
///      out of a Decision, and alone at the neighbour's side.
///   5. Placement along the flow: the members of a run their link gap apart
///      inside the lanes' body, the components of one band the pair gap apart.
/// </summary>
internal static class LooseTwoCheck
{
    /// <summary>
    /// Yields the description only when the context binds loose-bands/2 and the capability passes
    /// Fourth. The parallel-links clause is appended only when that binding also carries a parallel
    /// part. Otherwise the result is the empty string.
    /// </summary>
    internal static string TextFor(AdmittedContext context, ValidationCapability capability) =>
        context.LooseTwo is not null && ValidationCapabilities.Fourth(capability)
            ? "; loose-bands/2: membership read from the geometry, the components rebuilt from the original request in the context's bound bands, every band reserved from its content with the lanes ending 8 after it, each attachment straight from the side facing the band or bent once from the flow-end or flow-start side on a site of its own, the lane part validated on the residual rectangle"
                + (context.LooseTwo.Parallel is not null ? "; loose-parallel-links/1: every parallel group rebuilt as parallel-bundles/1's at side midpoints, its band reserved by its outer and inner reaches" : "")
            : "";

    /// <summary>
    /// The context's bound bands against the loose components rebuilt from
    /// the request: one band per component, in component order, and each a
    /// band the component is offered.
    /// </summary>
    internal static void Domain(AdmittedContext context, ScoringRequest request, ValidationMeter meter, GrowthList<Violation>? found)
    {
        // LooseTwo is dereferenced without a check, so this method must only be called when the
        // context binds loose-bands/2. Each check below returns at its first refusal, except the
        // per-band loop, which reports every offending component.
        LooseTwoBinding native = context.LooseTwo!;
        meter.Read();
        // The version-two check builds on the loose-bands/1 reading. Without it the context is
        // refused outright and nothing else is compared.
        if (context.LooseReading is null)
        {
            Refuse(found, ValidationRule.LooseTwoBand,
                "the context binds loose-bands/2 but was not read under loose-bands/1");
            return;
        }

        // Refusals from the rebuild go straight into found, and a null result means at least one
        // was entered, so Domain returns without adding its own. The parallel flag lets a pair of
        // members joined by repeated links pass instead of being refused.
        List<Component>? components = Components(request, meter, found, native.Parallel is not null);
        if (components is null)
        {
            return;
        }
        // An empty list is not the same as null: the request was accepted but holds no loose node,
        // which contradicts a loose-bands/2 binding.
        if (components.Count == 0)
        {
            Refuse(found, ValidationRule.LooseTwoBand,
                "the context is bound to loose-bands/2 and the request holds no loose node");
            return;
        }
        // Bands are matched to components by index, so the counts must agree before the loop can
        // pair them. Components come out ordered by their ordinally smallest member id, and that
        // ordering fixes which band entry belongs to which component.
        if (native.Bands.Length != components.Count)
        {
            Refuse(found, ValidationRule.LooseTwoBand,
                $"the context binds {native.Bands.Length} band(s) for the {components.Count} "
                + "loose component(s) rebuilt from the request");
            return;
        }
        for (int i = 0; i < components.Count; i++)
        {
            meter.Charge(1);
            Component component = components[i];
            // Offers accepts band 0 only when the neighbour's lane is the first, and band 1 only
            // when it is the last. A component without an attachment is offered both bands, and
            // any other band value is offered to none. The violation names the component's first
            // member.
            if (!component.Offers(native.Bands[i]))
            {
                Refuse(found, ValidationRule.LooseTwoBand,
                    $"the context binds the loose component {Named(component.Members)} to "
                    + $"{BandName(native.Bands[i])}, which this version does not offer it"
                    + (component.Attachment is not null
                        ? $"; it attaches to {component.Neighbour}, and only the band beside "
                          + $"that neighbour's lane is offered"
                        : ""),
                    component.Members[0]);
            }
        }
    }

    /// <summary>
    /// The loose nodes grouped into connected components, each a simple path
    /// whose links all point one way along it, with at most one unlabelled
    /// attachment at one of its ends to a node in the first or last lane.
    /// A component outside that family is refused, and so is a lane node
    /// carrying more attachments than its bands hold.
    /// Null when a refusal is entered.
    /// </summary>
    private static List<Component>? Components(
        ScoringRequest request, ValidationMeter meter, GrowthList<Violation>? found, bool parallel)
    {
        // ------------------------------ the lanes in their frame order

        RequestLane[] lanes = InputSized.Array<RequestLane>(meter, request.Lanes.Count, "LooseTwo.lanes");
        // The lanes are copied out of the request's map and sorted, so a lane's index below is its
        // row in frame order. Row 0 is the first lane and row lanes.Length - 1 the last.
        int lanesFilled = 0;
        foreach (RequestLane lane in request.Lanes.Values)
        {
            meter.Read();
            lanes[lanesFilled++] = lane;
        }

        // LaneOrder compares AuthoredOrder, treating a missing one as 0, and breaks ties by
        // ordinal id. The rows therefore do not depend on the map's enumeration order.
        Sorting.Sort(meter, lanes, LaneOrder);

        // laneIndex turns an anchor's lane id into its row. The attachment check below uses it to
        // decide whether the neighbour sits in the first or the last lane.
        Dictionary<string, int> laneIndex = InputSized.Map<int>(meter, lanes.Length, "LooseTwo.laneIndex");
        for (int i = 0; i < lanes.Length; i++)
        {
            meter.Charge(1);
            InputSized.Put(laneIndex, lanes[i].Id.Value, i);
        }

        // --------------------------- nodes, in node order and sorted by id

        Dictionary<string, RequestNode> nodes = InputSized.Map<RequestNode>(
            meter, request.Nodes.Count, "LooseTwo.nodes");
        // The first pass indexes every request node and counts the loose ones, so the id array can
        // be sized exactly before the second pass fills it.
        int looseCount = 0;
        foreach (RequestNode node in request.Nodes.Values)
        {
            meter.Read();
            InputSized.Put(nodes, node.Id.Value, node);
            if (node.Loose is not null)
            {
                looseCount++;
            }
        }

        string[] ids = InputSized.Array<string>(meter, looseCount, "LooseTwo.ids");
        int idsFilled = 0;
        foreach (RequestNode node in request.Nodes.Values)
        {
            meter.Charge(1);
            if (node.Loose is not null)
            {
                ids[idsFilled++] = node.Id.Value;
            }
        }

        // Sorting the loose ids ordinally makes the later loops deterministic. The component
        // order, the choice of each path's start and the order of refusals all follow this order.
        Sorting.Sort(meter, ids, StringComparer.Ordinal);

        // --------------------- its connected components, joined by union-find

        Dictionary<string, string> parent = InputSized.Map<string>(meter, looseCount, "LooseTwo.parent");
        // Each loose id starts as its own root. Only loose ids are keys, which is how the edge
        // loop below recognises a loose endpoint.
        foreach (string id in ids)
        {
            meter.Charge(1);
            InputSized.Put(parent, id, id);
        }

        // Only edges between two loose nodes join components; the smaller
        // root id becomes the parent.
        foreach (RequestEdge edge in request.Edges.Values)
        {
            meter.Read();
            // An edge touching a non-loose node is skipped here; once its component is known, it
            // is counted as an attachment.
            if (parent.ContainsKey(edge.From.Value) && parent.ContainsKey(edge.To.Value))
            {
                // Both roots are looked up, so an edge inside one set changes nothing here; this
                // includes a self-loop and a repeated link. Such edges are judged when the
                // component's links are read.
                string a = Root(parent, edge.From.Value, meter);
                string b = Root(parent, edge.To.Value, meter);
                if (!string.Equals(a, b, StringComparison.Ordinal))
                {
                    // Hanging the larger root under the smaller keeps each root the ordinally
                    // smallest id of its set. Example: roots c and a merge under a, and a later
                    // merge with b still keeps a. No path compression is done, so Root may walk
                    // several steps.
                    if (string.CompareOrdinal(a, b) < 0)
                    {
                        InputSized.Put(parent, b, a);
                    }
                    else
                    {
                        InputSized.Put(parent, a, b);
                    }
                }
            }
        }

        // --------------- each component's members, request edges, attachment

        List<Component> components = InputSized.List<Component>(
            meter, looseCount, "LooseTwo.components");
        bool refused = false;
        // Only roots open a component. Since each root is its set's smallest id and ids is sorted,
        // components are appended in order of their smallest member.
        foreach (string id in ids)
        {
            meter.Charge(1);
            if (!string.Equals(Root(parent, id, meter), id, StringComparison.Ordinal))
            {
                continue;
            }

            // The size is counted first so that members and adjacent can be allocated at exact
            // length; the second scan then fills them in sorted id order.
            int size = 0;
            foreach (string other in ids)
            {
                meter.Charge(1);
                if (string.Equals(Root(parent, other, meter), id, StringComparison.Ordinal))
                {
                    size++;
                }
            }

            string[] members = InputSized.Array<string>(meter, size, "LooseTwo.members");
            // adjacent holds up to two neighbour slots per member, filled by Join. A null B slot
            // marks a member with at most one neighbour, which is how the path's ends are found
            // below.
            Dictionary<string, (string? A, string? B)> adjacent = InputSized.Map<(string? A, string? B)>(
                meter, size, "LooseTwo.adjacent");
            int filled = 0;
            foreach (string other in ids)
            {
                meter.Charge(1);
                if (string.Equals(Root(parent, other, meter), id, StringComparison.Ordinal))
                {
                    members[filled++] = other;
                    InputSized.Put(adjacent, other, ((string?)null, (string?)null));
                }
            }

            // The component's links, with both ends inside it, and its
            // attachments, with one end inside it.
            int links = 0;
            // Every edge between two loose nodes was unioned above, so an edge with exactly one
            // end in this component has its other end outside every loose component. Counting
            // first and copying second keeps both arrays exact and in request edge order.
            int attached = 0;
            foreach (RequestEdge edge in request.Edges.Values)
            {
                meter.Charge(1);
                bool from = adjacent.ContainsKey(edge.From.Value);
                bool to = adjacent.ContainsKey(edge.To.Value);
                if (from && to)
                {
                    links++;
                }
                else if (from || to)
                {
                    attached++;
                }
            }

            RequestEdge[] componentLinks = InputSized.Array<RequestEdge>(meter, links, "LooseTwo.links");
            RequestEdge[] componentAttachments = InputSized.Array<RequestEdge>(meter, attached, "LooseTwo.attachments");
            int at = 0;
            int att = 0;
            foreach (RequestEdge edge in request.Edges.Values)
            {
                meter.Charge(1);
                bool from = adjacent.ContainsKey(edge.From.Value);
                bool to = adjacent.ContainsKey(edge.To.Value);
                if (from && to)
                {
                    componentLinks[at++] = edge;
                }
                else if (from || to)
                {
                    componentAttachments[att++] = edge;
                }
            }

            // outside holds the first reason the component leaves the admitted family, and each
            // stage stops at its first reason. parallelSeen counts the repeated pair links that
            // parallel mode lets through.
            string? outside = null;
            int parallelSeen = 0;

            // Every adjacent pair needs one link between them; a pair that
            // two links join is admissible only under parallel-bundles/1.
            foreach (RequestEdge link in componentLinks)
            {
                meter.Charge(1);
                string a = link.From.Value;
                string b = link.To.Value;
                // A self-loop would give a member itself as a neighbour, so it is refused before
                // any slot is touched.
                if (string.Equals(a, b, StringComparison.Ordinal))
                {
                    outside = "LooseComponentOutsideFamily: the loose edge "
                        + $"{link.Id.Value} is a self-loop";
                    break;
                }

                // A second link between the same two members, in either direction, finds the pair
                // already in a's slots. Under parallel mode it is tallied and skipped, so it never
                // takes up a slot.
                if (Adjacent(adjacent[a], b))
                {
                    if (parallel)
                    {
                        parallelSeen++;
                        continue;
                    }

                    outside = "LooseParallelLinkNotConstructed: two links "
                        + $"join {a} and {b}; parallel loose edges are not "
                        + "constructed";
                    break;
                }

                // Both directions are recorded. If either member already holds two neighbours, the
                // component branches; for example, with links a-b, a-c and a-d, a fails when d
                // joins. The loop then breaks and the component is refused, so a half-filled slot
                // is never read again.
                if (!Join(adjacent, a, b) || !Join(adjacent, b, a))
                {
                    outside = "LooseComponentOutsideFamily: the loose component "
                        + $"{Named(members)} is not a simple path; "
                        + $"{a} or {b} has a third neighbour";
                    break;
                }
            }

            // Each member has at most two neighbours and the union made the members connected, so
            // the component is a simple path exactly when its distinct links number one fewer than
            // its members. Example: three members joined by three distinct links form a triangle;
            // 3 is not 2, so a cycle is reported.
            if (outside is null && componentLinks.Length - parallelSeen != members.Length - 1)
            {
                outside = "LooseComponentOutsideFamily: the loose component "
                    + $"{Named(members)} is not a simple path; its links close a cycle";
            }

            // A refused component is not added, but the loop goes on so that every component's
            // refusal is entered. refused then makes the method return null.
            if (outside is not null)
            {
                refused = true;
                Refuse(found, ValidationRule.LooseOutsideFamily, outside, id);
                continue;
            }

            // The sequence from one end: the first member with one neighbour
            // at most.
            string? start = null;
            // A simple path has at least one end with an empty B slot, and a lone member has both
            // slots empty and is its own start. Which of the two ends is picked depends only on
            // the sorted member order.
            foreach (string member in members)
            {
                meter.Charge(1);
                if (adjacent[member].B is null)
                {
                    start = member;
                    break;
                }
            }

            string[] order = InputSized.Array<string>(meter, members.Length, "LooseTwo.order");
            Dictionary<string, int> position = InputSized.Map<int>(meter, members.Length, "LooseTwo.position");
            string? previous = null;
            string? current = start;
            // Walking from the start, the next member is whichever slot is not the one just left.
            // At the start previous is null and slot A is filled, so A is taken. For a lone member
            // both slots are null, so the loop runs once and stops.
            for (int i = 0; i < order.Length; i++)
            {
                meter.Charge(1);
                order[i] = current!;
                InputSized.Put(position, current!, i);
                (string? a, string? b) = adjacent[current!];
                string? next = string.Equals(a, previous, StringComparison.Ordinal) ? b : a;
                previous = current;
                current = next;
            }

            // Every link must point the same way along the sequence; the
            // sequence is then turned to run with them.
            int sign = 0;
            foreach (RequestEdge link in componentLinks)
            {
                meter.Charge(1);
                // Each link's direction is read from the positions its ends take in the walk; a
                // link from a later to an earlier position gives -1. Parallel links are included,
                // so a pair joined in both directions is refused here.
                int s = position[link.To.Value] > position[link.From.Value] ? 1 : -1;
                if (sign != 0 && s != sign)
                {
                    outside = "LooseRunNotDirected: the links of the loose run "
                        + $"{Named(order)} do not all point one way along it; "
                        + $"{link.Id.Value} runs against the others";
                    break;
                }

                sign = s;
            }

            if (outside is not null)
            {
                refused = true;
                Refuse(found, ValidationRule.LooseOutsideFamily, outside, id);
                continue;
            }

            // A negative sign means the walk ran against the links, so reversing puts the source
            // end first. Afterwards every link goes from Members[k] to Members[k + 1], which
            // PairLinks and the link checks rely on. A component with no links keeps sign 0 and
            // its walk order.
            if (sign < 0)
            {
                Array.Reverse(order);
            }

            // The attachment: at most one, unlabelled, at an end of the run,
            // from or to a node in the first or the last lane.
            RequestEdge? attachment = null;
            // These defaults describe a component with no attachment: before and after both true,
            // so Offers admits either band and Beside counts two.
            int attachedEnd = 0;
            bool outgoing = false;
            bool decisionSource = false;
            bool before = true;
            bool after = true;

            // More than one attachment is refused wherever the attachments meet the run.
            if (componentAttachments.Length > 1)
            {
                outside = $"LooseAttachmentOutsideFamily: the loose component {Named(order)} "
                    + $"has {componentAttachments.Length} attachment edges; "
                    + "one is admitted";
            }
            else if (componentAttachments.Length == 1)
            {
                meter.Charge(1);
                attachment = componentAttachments[0];
                // The lane node's end is the one that is not a key of adjacent, and outgoing means
                // the edge starts there and ends in the run.
                outgoing = !adjacent.ContainsKey(attachment.From.Value);
                string anchor = outgoing ? attachment.From.Value : attachment.To.Value;
                string looseEnd = outgoing ? attachment.To.Value : attachment.From.Value;
                // attachedEnd becomes the last index whenever the loose end is not the first
                // member. The comparison below then tells whether the loose end really is the last
                // member, or instead a middle one.
                attachedEnd = string.Equals(looseEnd, order[0], StringComparison.Ordinal) ? 0 : order.Length - 1;
                // Only the first failing condition is recorded, tested in this order: a label, a
                // middle member, an anchor in no known lane, then the anchor's row.
                if (attachment.Label is not null)
                {
                    outside = "LooseLabelledAttachmentNotConstructed: the "
                        + $"attachment {attachment.Id.Value} carries a label; a "
                        + "labelled attachment is not constructed";
                }
                else if (!string.Equals(looseEnd, order[attachedEnd], StringComparison.Ordinal))
                {
                    outside = "LooseAttachmentOutsideFamily: the loose component "
                        + $"{Named(order)} attaches at its middle member {looseEnd}";
                }
                else if (!nodes.TryGetValue(anchor, out RequestNode? anchorNode)
                         || anchorNode.Lane is not LaneId anchorLane
                         || !laneIndex.TryGetValue(anchorLane.Value, out int anchorRow))
                {
                    outside = "LooseAttachmentOutsideFamily: the loose component "
                        + $"{Named(order)} attaches to {anchor}, which is in no lane";
                }
                else
                {
                    // decisionSource tests the Kind of the edge's From node whatever the
                    // direction. For an incoming attachment, that node is the loose end itself.
                    decisionSource = nodes.TryGetValue(attachment.From.Value, out RequestNode? fromNode)
                        && string.Equals(fromNode.Kind, "2", StringComparison.Ordinal);
                    // With a single lane, row 0 is also the last row, so before and after both
                    // hold and the neighbour has two bands beside it.
                    before = anchorRow == 0;
                    after = anchorRow == lanes.Length - 1;
                    if (!before && !after)
                    {
                        outside = $"LooseAttachmentNotAdjacent: the loose component {Named(order)} attaches "
                            + $"to {anchor} in lane {anchorLane.Value}, which is neither the first nor the last; "
                            + "this version's construction is the band beside the neighbour's lane";
                    }
                }
            }

            if (outside is not null)
            {
                refused = true;
                Refuse(found, ValidationRule.LooseOutsideFamily, outside, id);
                continue;
            }

            // The charge covers handing the order and the links to the Component record.
            meter.Charge(order.Length + componentLinks.Length + 1);
            InputSized.Append(
                components,
                new Component(order, componentLinks, attachment, attachedEnd, outgoing, decisionSource, before, after));
        }

        // Capacity is checked only when every component was admitted, so its counts never include
        // a refused component.
        if (refused)
        {
            return null;
        }

        // -------------- two attachments to one neighbour or one Decision

        Dictionary<string, (int Total, int Decisions)> load = InputSized.Map<(int Total, int Decisions)>(
            meter, components.Count, "LooseTwo.load");
        // load tallies, for each neighbour across all components, its attachments and how many of
        // them come out of a Decision.
        foreach (Component component in components)
        {
            meter.Charge(1);
            string? neighbour = component.Neighbour;
            if (neighbour is not null)
            {
                (int total, int decisions) = load.TryGetValue(neighbour, out (int Total, int Decisions) count)
                    ? count
                    : (0, 0);
                InputSized.Put(load, neighbour, (total + 1, decisions + (component.DecisionSource ? 1 : 0)));
            }
        }

        // Beside depends only on the neighbour's lane row, so it is equal for every component
        // sharing that neighbour, and the first component met can judge the whole tally. Example:
        // a neighbour in the first of several lanes has Beside 1 and may take 3 attachments, at
        // most 1 out of a Decision. In a single lane it may take 4, at most 2.
        foreach (Component component in components)
        {
            meter.Charge(1);
            string? neighbour = component.Neighbour;
            if (neighbour is not null && load.TryGetValue(neighbour, out (int Total, int Decisions) count))
            {
                // A neighbour takes at most two more attachments than the
                // bands beside its lane, and one out of a Decision per band.
                if (count.Total > 2 + component.Beside || count.Decisions > component.Beside)
                {
                    refused = true;
                    Refuse(found, ValidationRule.LooseTwoAttachment,
                        $"LooseAttachmentCapacity: {neighbour} takes {count.Total} "
                        + $"attachment(s), {count.Decisions} of them out of a Decision; "
                        + $"the {component.Beside} band(s) beside its lane give it at most "
                        + $"two more attachments than bands and one out of a Decision for each band",
                        neighbour);
                }

                // Each neighbour is checked once.
                load.Remove(neighbour);
            }
        }

        // The result is null again when a capacity refusal was entered, so a caller receives
        // either the full admitted list or nothing.
        return refused ? null : components;
    }

    /// <summary>
    /// Follows parent links up to the self-parented root, charging one unit per step; without path
    /// compression, the walk is as long as the unions made it. Each id passed must be a key of
    /// parent, or the dictionary indexer throws.
    /// </summary>
    internal static string Root(Dictionary<string, string> parent, string x, ValidationMeter meter)
    {
        while (!string.Equals(parent[x], x, StringComparison.Ordinal))
        {
            meter.Charge(1);
            x = parent[x];
        }

        return x;
    }

    /// <summary>Whether a member's two neighbour slots already hold the other member.</summary>
    private static bool Adjacent((string? A, string? B) slots, string other) =>
        string.Equals(slots.A, other, StringComparison.Ordinal) || string.Equals(slots.B, other, StringComparison.Ordinal);

    /// <summary>
    /// Puts other into member's first empty slot, A before B. When both slots are taken it returns
    /// false without any change, which is how a third neighbour is detected.
    /// </summary>
    private static bool Join(Dictionary<string, (string? A, string? B)> adjacent, string member, string other)
    {
        (string? a, string? b) = adjacent[member];
        if (a is null)
        {
            InputSized.Put(adjacent, member, ((string?)other, (string?)null));
            return true;
        }

        if (b is null)
        {
            InputSized.Put(adjacent, member, (a, (string?)other));
            return true;
        }

        return false;
    }

    /// <summary>
    /// A null list turns the refusal into a no-op. Rules passes null to Components, so the rebuild
    /// there adds no violations.
    /// </summary>
    private static void Refuse(GrowthList<Violation>? into, ValidationRule rule, string detail, params string[] objects) =>
        into?.Add(new Violation(rule, [.. objects], detail));

    private static string Named(string[] ids) => string.Join(", ", ids);

    /// <summary>
    /// Band 0 lies before the first lane and band 1 after the last, matching the values Membership
    /// measures and the Offers switch.
    /// </summary>
    private static string BandName(int band) => band switch
    {
        0 => "the band before the first lane",
        1 => "the band after the last lane",
        _ => "no band",
    };

    /// <summary>
    /// A node's side facing downstream along the flow, or its opposite.
    /// </summary>
    private static string FlowSide(FlowDirection direction, bool downstream) => direction switch
    {
        FlowDirection.TopDown => downstream ? "Bottom" : "Top",
        FlowDirection.BottomUp => downstream ? "Top" : "Bottom",
        FlowDirection.LeftRight => downstream ? "Right" : "Left",
        _ => downstream ? "Left" : "Right",
    };

    /// <summary>
    /// The drawing's trees without the loose nodes' ones when parallel links
    /// are bound; all of them otherwise.
    /// </summary>
    internal static ImmutableArray<DrawnTree> LaneTrees(AdmittedContext context, FinalDrawing d, HashSet<string> looseIds, ValidationMeter meter)
    {
        // Without a parallel binding, the drawing's trees are returned as they are. Otherwise
        // every tree whose NodeId is loose is dropped, in two passes so that the builder is sized
        // to the count.
        if (context.LooseTwo?.Parallel is null)
        {
            return d.Trees;
        }

        int lanes = 0;
        meter.Charge(2L * d.Trees.Length);
        foreach (DrawnTree tree in d.Trees)
        {
            if (!looseIds.Contains(tree.NodeId))
            {
                lanes++;
            }
        }

        ImmutableArray<DrawnTree>.Builder builder = InputSized.Builder<DrawnTree>(meter, lanes, "LooseParallel.laneTrees");
        foreach (DrawnTree tree in d.Trees)
        {
            if (!looseIds.Contains(tree.NodeId))
            {
                InputSized.Append(builder, tree);
            }
        }

        return InputSized.Freeze(builder);
    }

    /// <summary>
    /// The rules of version two: membership, bands, links, attachments and
    /// placement. Returns the residual rectangle the lanes occupy, or null
    /// when it cannot be read.
    /// </summary>
    internal static Box? Rules(AdmittedContext context, ScoringRequest request, FinalDrawing d, Dyadic? departure, Box inner, ValidationMeter meter, GrowthList<Violation> violations)
    {
        // Components is rebuilt with a null violation list, so a request it refuses yields null
        // here without new entries, and no lane rectangle is read.
        bool parallel = context.LooseTwo!.Parallel is not null;
        List<Component>? components = Components(request, meter, null, parallel);
        if (components is null)
        {
            return null;
        }

        // The Scene takes the bound bands in component order, which matches the index order
        // Components produces. It also takes the departure, which FlowPlacement and the parallel
        // groups need and without which they skip their checks.
        Scene scene = new(context.LooseTwo.Bands, request, d, departure, meter, violations, components) { Parallel = parallel };
        (Dyadic Lo, Dyadic Hi)? laneExtent = scene.LaneExtent();
        // Without a drawn lane for every request lane there is no span to measure against, so no
        // rule runs.
        if (laneExtent is not (Dyadic lanesLo, Dyadic lanesHi))
        {
            return null;
        }

        // The order matters: Membership's band map feeds Bands, and the array Bands returns tells
        // the later steps which components to skip, marked -1.
        Dictionary<string, int> band = scene.Membership(laneExtent.Value);
        int[] drawn = scene.Bands(inner, laneExtent.Value, band);
        scene.BandLinks(drawn);
        scene.Attachments(drawn);
        scene.FlowPlacement(drawn);
        // The residual rectangle keeps inner's extent along the flow and takes the lanes' measured
        // span across it. Example: with AcrossX and lanes from 48 to 452, the box runs from x 48
        // to x 452 over inner's full height.
        return scene.AcrossX
            ? new Box(lanesLo, inner.Y1, lanesHi, inner.Y2)
            : new Box(inner.X1, lanesLo, inner.X2, lanesHi);
    }

    /// <summary>The clearance between a band's content and the lanes: 8.</summary>
    private static readonly Dyadic NodeLane = X.Of(8);

    /// <summary>The least along-flow gap between two members of one band: 16.</summary>
    private static readonly Dyadic PairGap = X.Of(16);

    /// <summary>The least along-flow length of an arriving stub: 14.</summary>
    private static readonly Dyadic Arrival = X.Of(14);

    /// <summary>What the departure adds to the along-flow gap between members: 8.</summary>
    private static readonly Dyadic GapPad = X.Of(8);

    /// <summary>
    /// Both comparers are built once as static fields and reused by every sort.
    /// </summary>
    private static readonly IComparer<RequestLane> LaneOrder = Comparer<RequestLane>.Create(CompareLanes);

    private static readonly IComparer<(Dyadic Lo, Dyadic Hi, int Order)> SpanOrder =
        Comparer<(Dyadic Lo, Dyadic Hi, int Order)>.Create(CompareSpans);

    /// <summary>
    /// Lanes without an authored order sort as if it were 0, so they mix with lanes authored at 0
    /// and fall back to ordinal id among themselves.
    /// </summary>
    private static int CompareLanes(RequestLane x, RequestLane y)
    {
        int order = (x.AuthoredOrder ?? 0).CompareTo(y.AuthoredOrder ?? 0);
        return order != 0 ? order : string.CompareOrdinal(x.Id.Value, y.Id.Value);
    }

    /// <summary>
    /// Spans are ordered by their start along the flow, and equal starts fall back to the component
    /// index. The end of a span is not compared.
    /// </summary>
    private static int CompareSpans((Dyadic, Dyadic, int) x, (Dyadic, Dyadic, int) y) =>
        x.Item1 != y.Item1 ? x.Item1.CompareTo(y.Item1) : x.Item3.CompareTo(y.Item3);

    /// <summary>
    /// One connected component: its members in sequence order, its links in
    /// request edge order, and its attachment when it has one.
    /// <see cref="Beside"/> counts the bands beside the neighbour's lane,
    /// <see cref="Offers"/> tells whether a bound band is one of them.
    /// </summary>
    private sealed class Component(
        string[] members, RequestEdge[] links, RequestEdge? attachment, int attachedEnd, bool outgoing, bool decisionSource, bool before, bool after)
    {
        /// <summary>
        /// Members run in link direction, so Members[0] is the upstream end once Components has
        /// reversed the walk where needed.
        /// </summary>
        public string[] Members { get; } = members;

        public RequestEdge[] Links { get; } = links;

        /// <summary>
        /// Null when the component has no attachment. Neighbour is then null, and Beside and Offers
        /// use the no-attachment defaults of both bands.
        /// </summary>
        public RequestEdge? Attachment { get; } = attachment;

        /// <summary>The attached end as an index into <see cref="Members"/>.</summary>
        public int AttachedEnd { get; } = attachedEnd;

        /// <summary>True when the attachment leaves its lane node for the loose end.</summary>
        public bool Outgoing { get; } = outgoing;

        /// <summary>True when the attachment leaves a Decision node.</summary>
        public bool DecisionSource { get; } = decisionSource;

        /// <summary>The lane node the attachment meets, null without one.</summary>
        public string? Neighbour => Attachment is null ? null : Outgoing ? Attachment.From.Value : Attachment.To.Value;

        /// <summary>The bands beside the neighbour's lane.</summary>
        public int Beside => (before ? 1 : 0) + (after ? 1 : 0);

        /// <summary>Whether the bound band is one this reading offers the component.</summary>
        public bool Offers(int band) => band switch
        {
            0 => before,
            1 => after,
            _ => false,
        };
    }

    /// <summary>
    /// One drawing's geometry, indexed by id, against the pinned request and
    /// the components rebuilt from it: the coordinates the rules compare and
    /// the comparisons they make.
    /// </summary>
    private sealed class Scene
    {
        /// <summary>
        /// _bound holds the context's band for each component, indexed like _components.
        /// </summary>
        private readonly ImmutableArray<int> _bound;
        private readonly ScoringRequest _request;
        private readonly FinalDrawing _drawing;
        private readonly Dyadic? _departure;
        private readonly ValidationMeter _meter;
        /// <summary>
        /// _violations may be null, in which case Bad records nothing.
        /// </summary>
        private readonly GrowthList<Violation>? _violations;
        private readonly List<Component> _components;

        /// <summary>
        /// Drawn nodes and labels are turned into boxes once, keyed by node id and by edge id
        /// respectively. Routes and lanes are kept as drawn, keyed by edge id and lane id.
        /// </summary>
        private readonly Dictionary<string, Box> _nodes;
        private readonly Dictionary<string, DrawnRoute> _routes;
        private readonly Dictionary<string, Box> _labels;
        private readonly Dictionary<string, DrawnLane> _lanes;

        public Scene(
            ImmutableArray<int> bound,
            ScoringRequest request,
            FinalDrawing d,
            Dyadic? departure,
            ValidationMeter meter,
            GrowthList<Violation>? violations,
            List<Component> components)
        {
            _bound = bound;
            _request = request;
            _drawing = d;
            _departure = departure;
            _meter = meter;
            _violations = violations;
            _components = components;
            // AcrossX and Sign fix the axis mapping for every helper. TopDown and BottomUp stack
            // the lanes along x with the flow on y, and the other directions stack along y. Sign
            // is +1 where the flow runs toward larger coordinates.
            AcrossX = request.Map.Direction is FlowDirection.TopDown or FlowDirection.BottomUp;
            Sign = request.Map.Direction is FlowDirection.TopDown or FlowDirection.LeftRight ? 1 : -1;

            // Each index is sized from the drawing's array and charged one unit per entry.
            _nodes = InputSized.Map<Box>(meter, d.Nodes.Length, "LooseTwo.drawnNodes");
            foreach (DrawnNode node in d.Nodes)
            {
                meter.Charge(1);
                InputSized.PutNew(_nodes, node.Id, Box.FromXywh(X.F(node.X), X.F(node.Y), X.F(node.Width), X.F(node.Height)));
            }

            _routes = InputSized.Map<DrawnRoute>(meter, d.Routes.Length, "LooseTwo.drawnRoutes");
            foreach (DrawnRoute route in d.Routes)
            {
                meter.Charge(1);
                InputSized.PutNew(_routes, route.EdgeId, route);
            }

            _labels = InputSized.Map<Box>(meter, d.Labels.Length, "LooseTwo.drawnLabels");
            foreach (DrawnLabel label in d.Labels)
            {
                meter.Charge(1);
                InputSized.PutNew(_labels, label.EdgeId, Box.FromXywh(X.F(label.X), X.F(label.Y), X.F(label.Width), X.F(label.Height)));
            }

            _lanes = InputSized.Map<DrawnLane>(meter, d.Lanes.Length, "LooseTwo.drawnLanes");
            foreach (DrawnLane lane in d.Lanes)
            {
                meter.Charge(1);
                InputSized.PutNew(_lanes, lane.Id, lane);
            }
        }

        /// <summary>True when the lanes stack along x, the flow running vertically.</summary>
        public bool AcrossX { get; }

        /// <summary>True when parallel links between members are checked as parallel-bundles/1 groups.</summary>
        public bool Parallel { get; init; }

        /// <summary>
        /// 1 when the flow runs toward larger coordinates, -1 when it runs
        /// toward smaller ones; <see cref="Flow"/> negates the latter.
        /// </summary>
        private int Sign { get; }

        /// <summary>
        /// Bad is the Scene's reporter; every rule goes through Refuse with the shared list.
        /// </summary>
        private void Bad(ValidationRule rule, string detail, params string[] objects) =>
            LooseTwoCheck.Refuse(_violations, rule, detail, objects);

        /// <summary>
        /// Stack reads a box's extent on the stacking axis, across the lanes.
        /// </summary>
        private (Dyadic Lo, Dyadic Hi) Stack(Box b) =>
            AcrossX ? (b.X1, b.X2) : (b.Y1, b.Y2);

        /// <summary>
        /// Flow reads the along-flow extent, mirrored when Sign is -1, so that larger always means
        /// further downstream and lo stays below hi. Example: for BottomUp, y from 10 to 30 gives
        /// (-30, -10).
        /// </summary>
        private (Dyadic Lo, Dyadic Hi) Flow(Box b)
        {
            (Dyadic lo, Dyadic hi) = AcrossX ? (b.Y1, b.Y2) : (b.X1, b.X2);
            return Sign > 0 ? (lo, hi) : (-hi, -lo);
        }

        /// <summary>
        /// Cross and Along read a route point on the stacking and flow axes without the sign;
        /// Signed adds the mirroring where the parallel rules need it.
        /// </summary>
        private Dyadic Cross((float, float) pt) => X.F(AcrossX ? pt.Item1 : pt.Item2);

        private Dyadic Along((float, float) pt) => X.F(AcrossX ? pt.Item2 : pt.Item1);

        /// <summary>
        /// Names the box side at the high or the low end of the stacking axis, in the side names
        /// routes use.
        /// </summary>
        private string StackSide(bool high) => AcrossX ? (high ? "Right" : "Left") : (high ? "Bottom" : "Top");

        private static Box LaneBox(DrawnLane l) =>
            Box.FromXywh(X.F(l.X), X.F(l.Y), X.F(l.Width), X.F(l.Height));

        // ------------------------------------------------------------ lanes

        /// <summary>
        /// The lanes' span along the stacking axis: the enclosing span of
        /// every lane rectangle. Null when a lane is missing from the drawing
        /// or the request holds none.
        /// </summary>
        public (Dyadic Lo, Dyadic Hi)? LaneExtent()
        {
            // lo and hi take the least start and the greatest end across all lanes, so gaps
            // between lanes fall inside the span.
            Dyadic? lo = null;
            Dyadic? hi = null;
            foreach (RequestLane lane in _request.Lanes.Values)
            {
                _meter.Read();
                if (!_lanes.TryGetValue(lane.Id.Value, out DrawnLane? drawn))
                {
                    // A single missing lane ends the reading, and no partial span is returned.
                    return null;
                }

                (Dyadic a, Dyadic b) = Stack(LaneBox(drawn));
                lo = lo is Dyadic m && m <= a ? m : a;
                hi = hi is Dyadic M && M >= b ? M : b;
            }

            return lo is Dyadic minimum && hi is Dyadic maximum ? (minimum, maximum) : null;
        }

        // -------------------------------------------------------- membership

        /// <summary>
        /// Every drawn loose node in its measured band: 0 before the lanes,
        /// 1 after them. A loose node lies at least eight clear of the lanes'
        /// stacking-axis span on either side; a lane node enters that span.
        /// The count of nodes outside the span must equal the loose nodes'.
        /// </summary>
        public Dictionary<string, int> Membership((Dyadic Lo, Dyadic Hi) lanes)
        {
            // The map receives only loose nodes that are drawn and clear of the lanes; nodes
            // missing from it are read by Bands as lying in no single band.
            Dictionary<string, int> band = InputSized.Map<int>(_meter, _request.Nodes.Count, "LooseTwo.band");
            int lanesSeen = 0;
            int looseSeen = 0;
            foreach (RequestNode node in _request.Nodes.Values)
            {
                _meter.Read();
                string id = node.Id.Value;
                if (node.Loose is not null)
                {
                    looseSeen++;
                }

                if (_nodes.TryGetValue(id, out Box geometry))
                {
                    (Dyadic plo, Dyadic phi) = Stack(geometry);
                    // Each drawn node is measured on the stacking axis against the lanes' span.
                    // above and below require a clearance of NodeLane, while between only requires
                    // lying wholly outside the span, touching allowed. Example: with lanes from
                    // 100 to 400, a loose node from 60 to 92 goes to band 0; one from 60 to 95 is
                    // outside the span but only 5 clear, so it is refused.
                    bool above = phi <= X.Sub(lanes.Lo, NodeLane);
                    bool below = plo >= X.Add(lanes.Hi, NodeLane);
                    bool between = phi <= lanes.Lo || plo >= lanes.Hi;
                    if (between)
                    {
                        lanesSeen++;
                    }

                    // A loose node is given a band only when it is clear of the lanes; otherwise
                    // it is reported and left out of the map.
                    if (node.Loose is not null)
                    {
                        if (above || below)
                        {
                            InputSized.Put(band, id, below ? 1 : 0);
                        }
                        else
                        {
                            Bad(ValidationRule.LooseMembership,
                                $"loose node {id} spans {X.S(plo)} to {X.S(phi)} on the stacking axis "
                                + $"and the lanes {X.S(lanes.Lo)} to {X.S(lanes.Hi)}; a loose node lies "
                                + "outside every lane, at least 8 from them",
                                id);
                        }
                    }
                    else if (between)
                    {
                        Bad(ValidationRule.LooseMembership,
                            $"lane node {id} lies outside every lane, {X.S(plo)} to {X.S(phi)} on the "
                            + $"stacking axis against the lanes {X.S(lanes.Lo)} to {X.S(lanes.Hi)}", id);
                    }
                }
            }

            // lanesSeen counts every drawn node outside the span, loose or not, and looseSeen
            // counts every loose request node, drawn or not. An undrawn loose node and a lane node
            // outside the lanes both unbalance the totals.
            if (lanesSeen != looseSeen)
            {
                Bad(ValidationRule.LooseMembership,
                    $"{lanesSeen} node(s) lie outside every lane and the request holds {looseSeen} loose node(s)");
            }

            return band;
        }

        // ------------------------------------------------------------ bands

        /// <summary>
        /// The band check: every component's members in one band, the one the
        /// context binds, every member and link label on its band's centre
        /// line, and the lanes starting or ending at the band's thickest
        /// content plus eight. Returns each component's measured band, -1 for
        /// one that lies in no single band.
        /// </summary>
        public int[] Bands(Box inner, (Dyadic Lo, Dyadic Hi) lanes, Dictionary<string, int> band)
        {
            // Under parallel links the bands are reserved by reaches instead of thickness.
            // ParallelBands does the whole check and returns an array of the same kind.
            if (Parallel)
            {
                return ParallelBands(inner, lanes, band);
            }

            (Dyadic innerLo, Dyadic innerHi) = Stack(inner);
            int[] drawn = InputSized.Array<int>(_meter, _components.Count, "LooseTwo.drawnBand");
            // setBefore and setAfter collect each band's thickest content across its components,
            // with zero standing for an empty band.
            Dyadic setBefore = X.Zero;
            Dyadic setAfter = X.Zero;

            for (int i = 0; i < _components.Count; i++)
            {
                Component component = _components[i];
                _meter.Charge(component.Members.Length);
                drawn[i] = -1;
                int? member = null;
                bool mixed = false;
                foreach (string id in component.Members)
                {
                    // A member missing from the band map, or lying in a different band than the
                    // members before it, marks the component as mixed.
                    if (!band.TryGetValue(id, out int b))
                    {
                        mixed = true;
                    }
                    else if (member is int m && m != b)
                    {
                        mixed = true;
                    }
                    else
                    {
                        member = b;
                    }
                }

                if (mixed || member is not int drawnBand)
                {
                    // A component with no measured member is skipped here without a report, and
                    // one with at least one measured member is reported as not lying in one band.
                    // In both cases drawn stays -1.
                    if (member is not null)
                    {
                        Bad(ValidationRule.LooseTwoBand,
                            $"the loose component {Named(component.Members)} does not lie in one outer band",
                            component.Members[0]);
                    }

                    continue;
                }

                // The measured band is kept even when it differs from the binding, so the later
                // checks still run against where the component is drawn.
                drawn[i] = drawnBand;
                if (drawnBand != _bound[i])
                {
                    Bad(ValidationRule.LooseTwoBand,
                        $"the loose component {Named(component.Members)} lies in {BandName(drawnBand)}; "
                        + $"the context binds it to {BandName(_bound[i])}",
                        component.Members[0]);
                }

                // The members and the links' labels, never the attachment,
                // set the band's thickness by their stacking-axis extent.
                _meter.Charge(component.Members.Length + component.Links.Length);
                // extent is the stacking thickness of the thickest member or link label. An
                // unlabelled link adds nothing, and the attachment never counts.
                Dyadic extent = X.Zero;
                foreach (string id in component.Members)
                {
                    (Dyadic lo, Dyadic hi) = Stack(_nodes[id]);
                    extent = X.Max(extent, X.Sub(hi, lo));
                }

                foreach (RequestEdge link in component.Links)
                {
                    if (_labels.TryGetValue(link.Id.Value, out Box label))
                    {
                        (Dyadic lo, Dyadic hi) = Stack(label);
                        extent = X.Max(extent, X.Sub(hi, lo));
                    }
                }

                if (drawnBand == 0)
                {
                    setBefore = X.Max(setBefore, extent);
                }
                else
                {
                    setAfter = X.Max(setAfter, extent);
                }
            }

            // The lanes must start at the inner edge plus the band's thickness plus NodeLane, or
            // at the inner edge itself when the band is empty. Example: inner from 0 to 500 with a
            // band 40 thick before the lanes gives a start of 48; with an empty band after, the
            // lanes end at 500.
            Dyadic pairLo = setBefore.IsZero ? innerLo : X.Add(X.Add(innerLo, setBefore), NodeLane);
            Dyadic pairHi = setAfter.IsZero ? innerHi : X.Sub(X.Sub(innerHi, setAfter), NodeLane);
            if (lanes.Lo != pairLo)
            {
                Bad(ValidationRule.LooseTwoBand,
                    $"the lanes start at {X.S(lanes.Lo)} on the stacking axis; the band before the first lane "
                    + $"is {X.S(setBefore)} thick from its content, so they start at {X.S(pairLo)}");
            }

            if (lanes.Hi != pairHi)
            {
                Bad(ValidationRule.LooseTwoBand,
                    $"the lanes end at {X.S(lanes.Hi)} on the stacking axis; the band after the last lane "
                    + $"is {X.S(setAfter)} thick from its content, so they end at {X.S(pairHi)}");
            }

            // Every loose node and every link label centred on its band's
            // centre line, compared doubled.
            Dyadic setCentre = X.Add(X.Add(innerLo, innerLo), setBefore);
            // Both centres are doubled so no halving is needed: before the lanes the centre is
            // innerLo + setBefore / 2, after them innerHi - setAfter / 2. Example: innerLo 0 and a
            // thickness of 40 give 40, so a node from 5 to 35 sums to 40 and passes.
            Dyadic afterCentre = X.Sub(X.Add(innerHi, innerHi), setAfter);
            for (int i = 0; i < _components.Count; i++)
            {
                // Components lying in no single band were reported above and are not checked
                // against a centre line.
                if (drawn[i] < 0)
                {
                    continue;
                }

                Component component = _components[i];
                _meter.Charge(component.Members.Length + component.Links.Length);
                Dyadic centre = drawn[i] == 0 ? setCentre : afterCentre;
                foreach (string id in component.Members)
                {
                    (Dyadic lo, Dyadic hi) = Stack(_nodes[id]);
                    if (X.Add(lo, hi) != centre)
                    {
                        Bad(ValidationRule.LooseTwoBand,
                            $"loose node {id} spans {X.S(lo)} to {X.S(hi)} on the stacking axis, off its band's "
                            + $"centre line {X.S(X.Half(centre))}", id);
                    }
                }

                foreach (RequestEdge link in component.Links)
                {
                    // Only labelled links are centred, since an unlabelled link has no box to
                    // check.
                    if (_labels.TryGetValue(link.Id.Value, out Box label))
                    {
                        (Dyadic lo, Dyadic hi) = Stack(label);
                        if (X.Add(lo, hi) != centre)
                        {
                            Bad(ValidationRule.LooseTwoBand,
                                $"the label of band link {link.Id.Value} spans {X.S(lo)} to {X.S(hi)} on the "
                                + $"stacking axis, off its band's centre line {X.S(X.Half(centre))}", link.Id.Value);
                        }
                    }
                }
            }

            return drawn;
        }

        // ------------------------------------------------------------ links

        /// <summary>
        /// Every link between two adjacent members of one component: a single
        /// straight segment from the upstream member's downstream side to the
        /// downstream member's upstream side. Under parallel links a pair
        /// joined twice or more is checked as a group instead.
        /// </summary>
        public void BandLinks(int[] drawn)
        {
            // before is the downstream side a link must leave and after is the upstream side it
            // must enter, for example Bottom and Top under TopDown. Here the names refer to sides,
            // not bands.
            string before = LooseTwoCheck.FlowSide(_request.Map.Direction, downstream: true);
            string after = LooseTwoCheck.FlowSide(_request.Map.Direction, downstream: false);
            for (int c = 0; c < _components.Count; c++)
            {
                if (drawn[c] < 0)
                {
                    continue;
                }

                Component component = _components[c];
                // Each consecutive member pair is checked. After the reversal in Components, every
                // link of the pair runs from Members[k] to Members[k + 1].
                for (int k = 0; k + 1 < component.Members.Length; k++)
                {
                    _meter.Charge(component.Links.Length);
                    // Under parallel mode, a pair with two or more links is checked as a group by
                    // Group, whose reports take the place of the single-segment rule.
                    if (Parallel && PairLinks(component, k) >= 2)
                    {
                        Group(component, k, report: true);
                        continue;
                    }

                    foreach (RequestEdge link in component.Links)
                    {
                        if (string.Equals(link.From.Value, component.Members[k], StringComparison.Ordinal)
                            && string.Equals(link.To.Value, component.Members[k + 1], StringComparison.Ordinal)
                            && _routes.TryGetValue(link.Id.Value, out DrawnRoute? route))
                        {
                            ImmutableArray<(float, float)> points = route.Points;
                            // A straight link has exactly two points sharing one stacking
                            // coordinate, so it runs purely along the flow. A link with no drawn
                            // route is not checked here.
                            if (points.Length != 2
                                || Cross(points[0]) != Cross(points[1])
                                || !string.Equals(route.FromSide, before, StringComparison.Ordinal)
                                || !string.Equals(route.ToSide, after, StringComparison.Ordinal))
                            {
                                Bad(ValidationRule.LooseTwoBand,
                                    $"band link {link.Id.Value} is not one straight segment from the {before} "
                                    + $"place of {component.Members[k]} to the {after} place of {component.Members[k + 1]}",
                                    link.Id.Value);
                            }
                        }
                    }
                }
            }
        }

        // ------------------------------------------------------ attachments

        /// <summary>
        /// Every attachment: meeting its loose end at the side facing the
        /// lanes, and its neighbour either at the side facing the band in one
        /// straight segment, or at the flow-end or flow-start side with one
        /// bend and a stub long enough along the flow; never bent out of a
        /// Decision, alone at the neighbour's side, and in no declared tree.
        /// </summary>
        public void Attachments(int[] drawn)
        {
            // flowSide is the downstream side and flowStart the upstream one. A bent attachment
            // may leave the neighbour from either.
            FlowDirection direction = _request.Map.Direction;
            string flowSide = LooseTwoCheck.FlowSide(direction, downstream: true);
            string flowStart = LooseTwoCheck.FlowSide(direction, downstream: false);
            for (int c = 0; c < _components.Count; c++)
            {
                Component component = _components[c];
                if (drawn[c] < 0)
                {
                    continue;
                }

                RequestEdge? attachment = component.Attachment;
                if (attachment is null)
                {
                    continue;
                }

                _meter.Charge(1);
                string id = attachment.Id.Value;
                string neighbour = component.Neighbour!;
                string end = component.Members[component.AttachedEnd];
                // An attachment with no route, or whose route joins nodes other than the edge's,
                // is skipped; nothing in this method reports it.
                if (!_routes.TryGetValue(id, out DrawnRoute? points)
                    || !string.Equals(points.FromNode, attachment.From.Value, StringComparison.Ordinal)
                    || !string.Equals(points.ToNode, attachment.To.Value, StringComparison.Ordinal))
                {
                    continue;
                }

                // For the band after the lanes the neighbour faces the band on
                // its high side and the loose end faces the lanes on its low
                // side; for the band before them, the other way round.
                bool site1 = drawn[c] == 1;
                // overBand is the neighbour's side toward the band, and intoBand is the loose
                // end's side toward the lanes. Example: under TopDown with the band after the
                // lanes, the stacking axis is x, so the neighbour leaves from Right and the loose
                // end is entered at Left.
                string overBand = StackSide(site1);
                string intoBand = StackSide(!site1);
                // Which route end belongs to the neighbour follows from Outgoing: the route's from
                // end when the lane node is the source.
                string neighbourSide = component.Outgoing ? points.FromSide : points.ToSide;
                string looseSide = component.Outgoing ? points.ToSide : points.FromSide;
                if (!string.Equals(looseSide, intoBand, StringComparison.Ordinal))
                {
                    Bad(ValidationRule.LooseTwoAttachment,
                        $"attachment {id} meets the loose end {end} at its {looseSide} side, not at its "
                        + $"side facing the lanes, {intoBand}", id, end);
                }

                // If the neighbour's side is none of the three admitted sides, only that is
                // reported. The geometry, Decision, shared-site and tree checks then do not run
                // for this attachment.
                bool overBand2 = string.Equals(neighbourSide, overBand, StringComparison.Ordinal);
                bool flowEnd = string.Equals(neighbourSide, flowSide, StringComparison.Ordinal);
                if (!overBand2 && !flowEnd && !string.Equals(neighbourSide, flowStart, StringComparison.Ordinal))
                {
                    Bad(ValidationRule.LooseTwoAttachment,
                        $"attachment {id} meets its neighbour {neighbour} at its {neighbourSide} side; this version "
                        + $"constructs an attachment only from the side facing the band, {overBand}, the flow-end "
                        + $"side, {flowSide}, or the flow-start side, {flowStart}", id, neighbour);
                }
                else
                {
                    ImmutableArray<(float X, float Y)> p = points.Points;
                    // attachPoint is the route index at the neighbour: 0 when the route leaves it,
                    // the last index when the route arrives there. With three points, the loose
                    // end is then at 2 - attachPoint.
                    int attachPoint = component.Outgoing ? 0 : p.Length - 1;
                    if (overBand2)
                    {
                        // Straight from the band side means two points at one flow coordinate, a
                        // single segment purely across the lanes, so the loose end sits on the
                        // neighbour's row.
                        if (p.Length != 2 || Along(p[0]) != Along(p[1]))
                        {
                            Bad(ValidationRule.LooseTwoAttachment,
                                $"attachment {id} leaves the side of {neighbour} facing the band and is not one "
                                + $"straight segment across the lanes with the loose end {end} on the neighbour's row", id, neighbour);
                        }
                    }
                    else if (p.Length != 3 || Cross(p[1]) != Cross(p[attachPoint])
                             || Along(p[1]) != Along(p[2 - attachPoint]))
                    {
                        Bad(ValidationRule.LooseTwoAttachment,
                            $"attachment {id} is not one bend at the column of {neighbour} and the row of the "
                            + $"loose end {end}, from the neighbour's {neighbourSide} side into the loose end's "
                            + $"{intoBand} side", id, neighbour);
                    }
                    else
                    {
                        // A bent attachment has three points: its first leg leaves the neighbour
                        // along the flow at the neighbour's stacking coordinate, and the bend lies
                        // at the loose end's flow coordinate. The stub is the flow distance from
                        // the neighbour to the bend, signed by the flow. Example: under TopDown, a
                        // neighbour end at y 100 and a bend at y 110 give 10.
                        Dyadic stub = X.Sub(Along(p[1]), Along(p[attachPoint]));
                        if (Sign < 0)
                        {
                            stub = -stub;
                        }

                        // An outgoing stub must be at least the departure and an incoming one at
                        // least Arrival. Without a pinned departure, an outgoing stub has no
                        // length rule.
                        Dyadic? margin = component.Outgoing ? _departure : LooseTwoCheck.Arrival;
                        // From the flow-end side the stub must point downstream (positive), and
                        // from the flow-start side upstream (negative); a zero stub fails either
                        // way. Example: with a departure of 12, a stub of 10 out of the flow-end
                        // side passes the direction test but fails the length test.
                        if ((flowEnd ? stub.Sign <= 0 : stub.Sign >= 0))
                        {
                            Bad(ValidationRule.LooseTwoAttachment,
                                $"the stub of attachment {id} at {neighbour} runs {(flowEnd ? "against" : "along")} "
                                + $"the flow from the {neighbourSide} side; the loose end lies {(flowEnd ? "after" : "before")} the neighbour",
                                id, neighbour);
                        }
                        else if (margin is Dyadic distance && X.Abs(stub) < distance)
                        {
                            Bad(ValidationRule.LooseTwoAttachment,
                                $"the stub of attachment {id} at {neighbour} is {X.S(X.Abs(stub))} long "
                                + $"along the flow; it {(component.Outgoing ? "departs" : "arrives")} with at least {X.S(distance)}",
                                id, neighbour);
                        }
                    }

                    // Only a bent attachment out of a Decision is refused; the straight form from
                    // the band side is allowed.
                    if (!overBand2 && component.DecisionSource)
                    {
                        Bad(ValidationRule.LooseTwoAttachment,
                            $"attachment {id} leaves the decision {attachment.From.Value} and bends; no "
                            + $"authority licenses a bent decision branch, so an attachment out of a Decision is straight",
                            id, attachment.From.Value);
                    }

                    // The neighbour's side holds no route end but the attachment's.
                    int shares = 0;
                    // shares counts every route end at the neighbour's side, the attachment's own
                    // included, so a count above one means another route uses that site. A route
                    // that both leaves and enters that side counts twice.
                    _meter.Charge(_drawing.Routes.Length);
                    foreach (DrawnRoute route in _drawing.Routes)
                    {
                        _meter.Poll();
                        if (string.Equals(route.FromNode, neighbour, StringComparison.Ordinal)
                            && string.Equals(route.FromSide, neighbourSide, StringComparison.Ordinal))
                        {
                            shares++;
                        }

                        if (string.Equals(route.ToNode, neighbour, StringComparison.Ordinal)
                            && string.Equals(route.ToSide, neighbourSide, StringComparison.Ordinal))
                        {
                            shares++;
                        }
                    }

                    if (shares > 1)
                    {
                        Bad(ValidationRule.LooseTwoAttachment,
                            $"the {neighbourSide} place of {neighbour} holds {shares} route ends; the site "
                            + $"of attachment {id} at its neighbour is its own", neighbour, id);
                    }

                    // An attachment is a member of no declared tree.
                    foreach (DrawnTree tree in _drawing.Trees)
                    {
                        // Each tree that lists the attachment as a member is reported separately.
                        _meter.Charge(1 + tree.Members.Length);
                        foreach (string member in tree.Members)
                        {
                            if (string.Equals(member, id, StringComparison.Ordinal))
                            {
                                Bad(ValidationRule.LooseTwoAttachment,
                                    $"attachment {id} is a member of the declared tree {tree.TreeId}; an "
                                    + $"attachment shares no ink and makes no junction", id, tree.TreeId);
                            }
                        }
                    }
                }
            }
        }

        // -------------------------------------------------------- placement

        /// <summary>
        /// Placement along the flow: adjacent members of a run exactly their
        /// link gap apart, the gap widened by a link label and by a parallel
        /// group's reserved extent; every run inside the lanes' common body
        /// less eight at each end; the runs of one band at least the pair gap
        /// apart. Skipped without a pinned departure.
        /// </summary>
        public void FlowPlacement(int[] drawn)
        {
            // The placement rules depend on the departure, so without one nothing here is checked.
            if (_departure is not Dyadic departure)
            {
                return;
            }

            // pairGap is the departure plus GapPad but never below PairGap, and alongMargin is the
            // larger of the departure and Arrival. Example: a departure of 12 gives a pairGap of
            // 20 and an alongMargin of 14; a departure of 4 gives 16 and 14.
            Dyadic pairGap = X.Max(X.Add(departure, GapPad), LooseTwoCheck.PairGap);
            Dyadic alongMargin = X.Max(departure, LooseTwoCheck.Arrival);

            // The lanes' common body along the flow, past any header band
            // that shares a lane's start or end.
            Dyadic? pairLo = null;
            Dyadic? pairHi = null;
            foreach (RequestLane lane in _request.Lanes.Values)
            {
                _meter.Read();
                if (!_lanes.TryGetValue(lane.Id.Value, out DrawnLane? drawnLane))
                {
                    // A lane missing from the drawing ends the placement checks without a report.
                    return;
                }

                (Dyadic alongLo, Dyadic alongHi) = Flow(LaneBox(drawnLane));
                // A header band sharing the lane's flow start moves the start to the header's end,
                // and one sharing the lane's end moves the end to the header's start. A header
                // that touches neither is ignored, and at most one end is trimmed.
                if (drawnLane.HeaderBand is (float hbx, float hby, float hbw, float hbh))
                {
                    (Dyadic a, Dyadic b) = Flow(Box.FromXywh(X.F(hbx), X.F(hby), X.F(hbw), X.F(hbh)));
                    if (a == alongLo)
                    {
                        alongLo = X.Max(alongLo, b);
                    }
                    else if (b == alongHi)
                    {
                        alongHi = X.Min(alongHi, a);
                    }
                }

                // The common body is the intersection of all lanes' trimmed flow spans: the
                // greatest start and the least end.
                pairLo = pairLo is Dyadic lo && lo >= alongLo ? lo : alongLo;
                pairHi = pairHi is Dyadic hi && hi <= alongHi ? hi : alongHi;
            }

            if (pairLo is not Dyadic laneNodeLo || pairHi is not Dyadic laneNodeHi)
            {
                return;
            }

            // Runs must stay NodeLane inside the body at both ends.
            Dyadic stackLo = X.Add(laneNodeLo, NodeLane);
            Dyadic stackHi = X.Sub(laneNodeHi, NodeLane);

            (Dyadic Lo, Dyadic Hi)[] spans = InputSized.Array<(Dyadic Lo, Dyadic Hi)>(_meter, _components.Count, "LooseTwo.spans");
            int before = 0;
            int after = 0;
            for (int c = 0; c < _components.Count; c++)
            {
                if (drawn[c] < 0)
                {
                    continue;
                }

                Component component = _components[c];
                _meter.Charge((long)component.Members.Length * (component.Links.Length + 1));
                (Dyadic first, Dyadic last) = Flow(_nodes[component.Members[0]]);
                Dyadic spanLo = first;
                Dyadic spanHi = last;
                // The loop widens the run's span over every member and, for each member but the
                // last, derives the exact gap to the next one.
                for (int k = 0; k < component.Members.Length; k++)
                {
                    (Dyadic currentLo, Dyadic currentHi) = Flow(_nodes[component.Members[k]]);
                    spanLo = X.Min(spanLo, currentLo);
                    spanHi = X.Max(spanHi, currentHi);
                    if (k + 1 == component.Members.Length)
                    {
                        break;
                    }

                    // In a parallel group only the spine's label widens the
                    // gap; the group's own extent is added below.
                    Dyadic gap = pairGap;
                    bool grouped = Parallel && PairLinks(component, k) >= 2;
                    foreach (RequestEdge link in component.Links)
                    {
                        if (string.Equals(link.From.Value, component.Members[k], StringComparison.Ordinal)
                            && string.Equals(link.To.Value, component.Members[k + 1], StringComparison.Ordinal)
                            && _labels.TryGetValue(link.Id.Value, out Box label))
                        {
                            if (!grouped || IsSpine(link.Id.Value, component.Members[k], component.Members[k + 1]))
                            {
                                (Dyadic a, Dyadic b) = Flow(label);
                                // A labelled link needs its label's flow length plus alongMargin
                                // on each side. Example: an alongMargin of 14 and a label 30 long
                                // give 58, which beats a pairGap of 20. Several labelled links
                                // between one pair take the largest.
                                gap = X.Max(gap, X.Add(X.Sub(b, a), X.Add(alongMargin, alongMargin)));
                            }
                        }
                    }

                    // A group's extent counts only when Group returns one; a null result leaves
                    // the gap as pairGap and the labels set it.
                    if (grouped && Group(component, k, report: false) is Dyadic extent)
                    {
                        gap = X.Max(gap, extent);
                    }

                    // The gap is exact, not a minimum: the next member's flow start less this
                    // member's flow end must equal it.
                    Dyadic reserved = X.Sub(Flow(_nodes[component.Members[k + 1]]).Lo, currentHi);
                    if (reserved != gap)
                    {
                        Bad(ValidationRule.LooseTwoBand,
                            $"members {component.Members[k]} and {component.Members[k + 1]} of a loose run are "
                            + $"{X.S(reserved)} apart along the flow; their link gap is {X.S(gap)}",
                            component.Members[k], component.Members[k + 1]);
                    }
                }

                spans[c] = (spanLo, spanHi);
                // spans[c] is kept for the band ordering below, and a run outside the body is
                // reported but still ordered.
                if (spanLo < stackLo || spanHi > stackHi)
                {
                    Bad(ValidationRule.LooseTwoBand,
                        $"the loose run {Named(component.Members)} spans {X.S(spanLo)} to {X.S(spanHi)} "
                        + $"along the flow, outside the lanes' body {X.S(stackLo)} to {X.S(stackHi)}", component.Members[0]);
                }

                // drawn[c] is 0 or 1 here, since -1 was skipped above, so the two counters size
                // the per-band arrays exactly.
                if (drawn[c] == 0)
                {
                    before++;
                }
                else
                {
                    after++;
                }
            }

            // The components of one band, in order along the flow, keep the
            // pair gap between them.
            for (int band = 0; band < 2; band++)
            {
                (Dyadic Lo, Dyadic Hi, int Order)[] ordered = InputSized.Array<(Dyadic Lo, Dyadic Hi, int Order)>(
                    _meter, band == 0 ? before : after, "LooseTwo.bandOrder");
                int defined = 0;
                for (int i = 0; i < _components.Count; i++)
                {
                    _meter.Charge(1);
                    if (drawn[i] == band)
                    {
                        ordered[defined++] = (spans[i].Lo, spans[i].Hi, i);
                    }
                }

                // Sorting by flow start orders each band's runs downstream. Each consecutive pair
                // must then leave at least pairGap between one run's end and the next run's start.
                // Example: a run ending at 120 and the next starting at 135 are 15 apart and are
                // reported when pairGap is 20.
                Sorting.Sort(_meter, ordered, LooseTwoCheck.SpanOrder);
                for (int i = 1; i < ordered.Length; i++)
                {
                    _meter.Charge(1);
                    Dyadic reserved = X.Sub(ordered[i].Lo, ordered[i - 1].Hi);
                    if (reserved < pairGap)
                    {
                        Bad(ValidationRule.LooseTwoBand,
                            $"the loose runs from {_components[ordered[i - 1].Order].Members[0]} and "
                            + $"{_components[ordered[i].Order].Members[0]} in {LooseTwoCheck.BandName(band)} "
                            + $"are {X.S(reserved)} apart along the flow; the components of one band "
                            + $"keep the axis gap {X.S(pairGap)}", _components[ordered[i].Order].Members[0]);
                    }
                }
            }
        }
        // --------------------------------------------------- parallel-bundles/1

        /// <summary>The links from member k to member k + 1.</summary>
        private int PairLinks(Component c, int k)
        {
            // Counts the links from Members[k] to Members[k + 1] in that direction. After the
            // reversal in Components, this is every link between the pair.
            _meter.Charge(c.Links.Length);
            int n = 0;
            foreach (RequestEdge link in c.Links)
            {
                if (string.Equals(link.From.Value, c.Members[k], StringComparison.Ordinal)
                    && string.Equals(link.To.Value, c.Members[k + 1], StringComparison.Ordinal))
                {
                    n++;
                }
            }

            return n;
        }

        /// <summary>
        /// Whether the drawn route of a link is the group's spine: one
        /// straight segment from u's downstream side to v's upstream side.
        /// </summary>
        private bool IsSpine(string id, string u, string v)
        {
            // A link with no drawn route is never the spine.
            if (!_routes.TryGetValue(id, out DrawnRoute? r))
            {
                return false;
            }
            ImmutableArray<(float, float)> p = r.Points;
            return p.Length == 2 && Cross(p[0]) == Cross(p[1])
                && string.Equals(r.FromSide, LooseTwoCheck.FlowSide(_request.Map.Direction, true), StringComparison.Ordinal)
                && string.Equals(r.ToSide, LooseTwoCheck.FlowSide(_request.Map.Direction, false), StringComparison.Ordinal)
                && string.Equals(r.FromNode, u, StringComparison.Ordinal)
                && string.Equals(r.ToNode, v, StringComparison.Ordinal);
        }


        /// <summary>A point's along-flow coordinate, negated where the flow runs toward smaller coordinates.</summary>
        private Dyadic Signed((float, float) pt) => Sign < 0 ? -Along(pt) : Along(pt);

        /// <summary>The parallel-bundles/1 shape of a drawn route, -1 when it is none.</summary>
        private int Word(string id, string u, string v, DrawnRoute r)
        {
            // Shape codes: 0 for the spine; 1 leaves and enters the same stacking side with four
            // points; 2 leaves a stacking side and enters the upstream side with five points. Code
            // 3 leaves the downstream side and enters a stacking side with five points, and 4 runs
            // from the downstream side to the upstream side with six. Anything else is -1.
            if (IsSpine(id, u, v))
            {
                return 0;
            }
            string flow = LooseTwoCheck.FlowSide(_request.Map.Direction, true);
            string source = LooseTwoCheck.FlowSide(_request.Map.Direction, false);
            string low = StackSide(false);
            string high = StackSide(true);
            bool onStackOrigin = string.Equals(r.FromSide, low, StringComparison.Ordinal) || string.Equals(r.FromSide, high, StringComparison.Ordinal);
            bool onStackDestination = string.Equals(r.ToSide, low, StringComparison.Ordinal) || string.Equals(r.ToSide, high, StringComparison.Ordinal);
            bool onFlowDestination = string.Equals(r.FromSide, flow, StringComparison.Ordinal);
            bool onFlowOrigin = string.Equals(r.ToSide, source, StringComparison.Ordinal);
            int segments = r.Points.Length;
            // This node check comes after IsSpine, which checks the ends itself, so every shape
            // requires a route from u to v.
            if (!string.Equals(r.FromNode, u, StringComparison.Ordinal) || !string.Equals(r.ToNode, v, StringComparison.Ordinal))
            {
                return -1;
            }
            if (onStackOrigin && onStackDestination && string.Equals(r.FromSide, r.ToSide, StringComparison.Ordinal) && segments == 4)
            {
                return 1;
            }
            if (onStackOrigin && onFlowOrigin && segments == 5)
            {
                return 2;
            }
            if (onFlowDestination && onStackDestination && segments == 5)
            {
                return 3;
            }
            return onFlowDestination && onFlowOrigin && segments == 6 ? 4 : -1;
        }

        /// <summary>
        /// One composite gap's parallel group: its shapes, corridors and
        /// labels checked when <paramref name="report"/> is set, and the
        /// extent it reserves along the flow returned. Null without a pinned
        /// departure or when the group is not admitted.
        /// </summary>
        private Dyadic? Group(Component c, int k, bool report)
        {
            // Every length here is measured along the flow from within the gap, so without a
            // departure the group has no extent.
            if (_departure is not Dyadic departure)
            {
                return null;
            }

            string u = c.Members[k];
            string v = c.Members[k + 1];
            // lane is u's downstream end, where the gap starts, and nextLo is v's upstream end,
            // where the gap stops.
            Dyadic lane = Flow(_nodes[u]).Hi;
            (Dyadic nextLo, Dyadic nextHi) = Flow(_nodes[v]);
            (Dyadic nuLo, Dyadic nuHi) = Stack(_nodes[u]);
            (Dyadic nvLo, Dyadic nvHi) = Stack(_nodes[v]);
            // The band's centre line, read from the first member.
            Dyadic mid = X.Half(X.Add(nuLo, nuHi));
            // The least distance of a corridor from that line: half the taller
            // member plus 14 and a half stroke.
            Dyadic reach = X.Add(X.Add(X.Max(X.Half(X.Sub(nuHi, nuLo)), X.Half(X.Sub(nvHi, nvLo))), X.Of(14)), X.Frac(3, 2));
            // boundary is half of v's flow length and boundaryMid is v's flow centre; shapes 1 and
            // 3 use them for their label limit and their extent. Example for reach: a u 40 thick
            // and a v 30 thick give 20 + 14 + 1.5 = 35.5.
            Dyadic boundary = X.Half(X.Sub(nextHi, nextLo));
            Dyadic boundaryMid = X.Half(X.Add(nextLo, nextHi));
            // unconstrained marks a branch whose shape or corridor could not be read. The checks
            // go on so that every report is entered, but the group then yields no extent.
            bool unconstrained = false;
            // inner and bivOuter track the deepest fork and join offsets, q and z below, and outer
            // tracks the largest reserved length of any branch.
            Dyadic inner = X.Zero;
            Dyadic bivOuter = X.Zero;
            Dyadic outer = X.Zero;
            Dyadic? spineLo = null;
            Dyadic? spineHi = null;
            int spines = 0;
            // The arrays are sized to the pair's link count, but the spine and unreadable branches
            // leave their slots unfilled, so only the first filled entries are compared.
            int members = PairLinks(c, k);
            int[] shapes = InputSized.Array<int>(_meter, members, "LooseParallel.shapes");
            Dyadic[] corridors = InputSized.Array<Dyadic>(_meter, members, "LooseParallel.corridors");
            Dyadic[] holds = InputSized.Array<Dyadic>(_meter, members, "LooseParallel.forks");
            Dyadic[] exits = InputSized.Array<Dyadic>(_meter, members, "LooseParallel.joins");
            string[] ids = InputSized.Array<string>(_meter, members, "LooseParallel.ids");
            int filled = 0;
            _meter.Charge(c.Links.Length);
            foreach (RequestEdge edge in c.Links)
            {
                if (!string.Equals(edge.From.Value, u, StringComparison.Ordinal)
                    || !string.Equals(edge.To.Value, v, StringComparison.Ordinal))
                {
                    continue;
                }
                string id = edge.Id.Value;
                // A link of the pair without a drawn route makes the whole group unreadable, and
                // null is returned at once without a report.
                if (!_routes.TryGetValue(id, out DrawnRoute? route))
                {
                    return null;
                }
                ImmutableArray<(float, float)> p = route.Points;
                _meter.Charge(1 + p.Length);
                int shape = Word(id, u, v, route);
                if (shape < 0)
                {
                    if (report)
                    {
                        Bad(ValidationRule.LooseParallelLinks,
                            $"parallel link {id} from {u} to {v} is no spine, forward U, fan-in, fan-out or loop between side midpoints",
                            id);
                    }
                    unconstrained = true;
                    continue;
                }
                // The label's span along the flow and its doubled centre across it.
                bool labelled = false;
                Dyadic spanLo = X.Zero;
                Dyadic spanHi = X.Zero;
                Dyadic side = X.Zero;
                if (_labels.TryGetValue(id, out Box at))
                {
                    (spanLo, spanHi) = Flow(at);
                    (Dyadic a, Dyadic b) = Stack(at);
                    side = X.Add(a, b);
                    labelled = true;
                }
                Dyadic label = X.Sub(spanHi, spanLo);
                // A spine is only counted and its label span noted; the corridor and extent rules
                // apply to bent branches.
                if (shape == 0)
                {
                    spines++;
                    if (labelled)
                    {
                        spineLo = spanLo;
                        spineHi = spanHi;
                    }
                    continue;
                }
                // The corridor segment along the flow.
                int s = shape <= 2 ? 1 : 2;
                if (Cross(p[s]) != Cross(p[s + 1]))
                {
                    if (report)
                    {
                        Bad(ValidationRule.LooseParallelLinks,
                            $"parallel link {id} has no corridor along the flow at its segment " + s.ToString(System.Globalization.CultureInfo.InvariantCulture), id);
                    }
                    unconstrained = true;
                    continue;
                }
                Dyadic across = Cross(p[s]);
                Dyadic dev = X.Sub(across, mid);
                if (report && X.Abs(dev) < reach)
                {
                    Bad(ValidationRule.LooseParallelLinks,
                        $"the corridor of parallel link {id} lies {X.S(X.Abs(dev))} from the band's centre "
                        + $"line; at least {X.S(reach)} is needed", id);
                }
                // For shapes 3 and 4, q is how far past u's downstream end the first bend p[1]
                // lies. For shapes 2 and 4, z is how far before v's upstream end the corridor
                // ends. Both are read on the signed flow axis, and other shapes take zero.
                Dyadic q = shape >= 3 ? X.Sub(Signed(p[1]), lane) : X.Zero;
                Dyadic z = shape switch { 4 => X.Sub(nextLo, Signed(p[3])), 2 => X.Sub(nextLo, Signed(p[2])), _ => X.Zero };
                inner = X.Max(inner, q);
                bivOuter = X.Max(bivOuter, z);
                // A branch's label must be centred on its corridor across the flow and start
                // exactly at place: the departure past u for shapes 1 and 2, or q + 9.5 past u for
                // shapes 3 and 4. Its end may not pass follow: 7 before v's flow centre for shapes
                // 1 and 3, or z + 9.5 before v's start for shapes 2 and 4.
                if (report && labelled)
                {
                    if (side != X.Add(across, across))
                    {
                        Bad(ValidationRule.LooseParallelLinks,
                            "the label of parallel link " + id + " is centred at " + X.S(X.Half(side)) + " on the stacking axis, off its branch's corridor at " + X.S(across),
                            id);
                    }
                    Dyadic place = shape <= 2 ? X.Add(lane, departure) : X.Add(X.Add(lane, q), X.Frac(19, 2));
                    Dyadic follow = shape is 1 or 3 ? X.Sub(boundaryMid, X.Of(7)) : X.Sub(X.Sub(nextLo, z), X.Frac(19, 2));
                    if (spanLo != place)
                    {
                        Bad(ValidationRule.LooseParallelLinks,
                            "the label of parallel link " + id + " starts at " + X.S(spanLo) + " along the flow; its place is " + X.S(place), id);
                    }
                    if (spanHi > follow)
                    {
                        Bad(ValidationRule.LooseParallelLinks,
                            "the label of parallel link " + id + " ends at " + X.S(spanHi) + " along the flow, beyond " + X.S(follow) + ", its corridor's clearance before the next bend", id);
                    }
                }
                // The extent this branch reserves in the gap.
                Dyadic length = shape switch
                {
                    1 => labelled ? X.Sub(X.Add(X.Add(departure, label), X.Of(7)), boundary) : X.Zero,
                    2 => X.Add(labelled ? X.Add(X.Add(departure, label), X.Frac(19, 2)) : X.Add(departure, X.Frac(3, 2)), z),
                    3 => X.Max(X.Add(X.Add(q, departure), X.Frac(3, 2)), labelled ? X.Sub(X.Add(X.Add(X.Add(q, X.Frac(19, 2)), label), X.Of(7)), boundary) : X.Zero),
                    _ => X.Add(X.Add(q, z), labelled ? X.Add(X.Frac(19, 1), label) : X.Of(19)),
                };
                // Each branch's reserved length follows its shape, and the group's outer is their
                // maximum. Example for shape 2: a departure of 12, a label 20 long and a z of 10
                // give 12 + 20 + 9.5 + 10 = 51.5; unlabelled, the same branch gives 12 + 1.5 + 10
                // = 23.5. An unlabelled shape 1 reserves nothing.
                outer = X.Max(outer, length);
                // Only bent branches enter the nesting arrays, in link order.
                ids[filled] = id;
                shapes[filled] = shape;
                corridors[filled] = dev;
                holds[filled] = q;
                exits[filled++] = z;
            }
            // A group has exactly one straight spine.
            if (spines != 1)
            {
                if (report)
                {
                    Bad(ValidationRule.LooseParallelLinks,
                        "the parallel group from " + u + " to " + v + " has " + spines.ToString(System.Globalization.CultureInfo.InvariantCulture) + " straight spines; it has one", u, v);
                }
                return null;
            }
            if (report)
            {
                // Corridors on one side keep 22 between them and nest: the
                // farther one turns off farther from the shared box.
                for (int a = 0; a < filled; a++)
                {
                    for (int b = a + 1; b < filled; b++)
                    {
                        _meter.Charge(1);
                        // Two corridors are on one side when their offsets share a sign. The
                        // nesting rule compares q when both branches are shape 3 or 4 and z when
                        // both are shape 2 or 4: the corridor with the larger offset must have the
                        // smaller q or z.
                        bool sameSide = corridors[a].Sign == corridors[b].Sign;
                        if (!sameSide)
                        {
                            continue;
                        }
                        if (X.Abs(X.Sub(corridors[a], corridors[b])) < X.Of(22))
                        {
                            Bad(ValidationRule.LooseParallelLinks,
                                "the corridors of parallel links " + ids[a] + " and " + ids[b] + " on one side are " + X.S(X.Abs(X.Sub(corridors[a], corridors[b]))) + " apart; nested corridors keep 22", ids[a], ids[b]);
                        }
                        bool forkosNested = X.Abs(corridors[a]) > X.Abs(corridors[b]);
                        bool innerSide = shapes[a] >= 3 && shapes[b] >= 3;
                        bool outerSide = shapes[a] % 2 == 0 && shapes[b] % 2 == 0;
                        if ((innerSide && forkosNested != (holds[a] < holds[b])) || (outerSide && forkosNested != (exits[a] < exits[b])))
                        {
                            Bad(ValidationRule.LooseParallelLinks,
                                "the corridors of parallel links " + ids[a] + " and " + ids[b] + " on one side are not nested: the farther one turns off farther from the shared box", ids[a], ids[b]);
                        }
                    }
                }
            }
            // A branch that could not be read leaves the group's extent undefined. FlowPlacement
            // then keeps the gap that pairGap and the spine's label give.
            if (unconstrained)
            {
                return null;
            }
            // With a fork or a join, the group's extent: around the spine's
            // label when it has one, the fork and join depths otherwise.
            if (inner.Sign > 0 || bivOuter.Sign > 0)
            {
                // With a fork or a join, a labelled spine reserves twice the deeper offset plus 27
                // plus its label, and it must sit centred in the gap. Without a spine label, the
                // fork and join depths plus 19 are reserved. Example: q 10, z 6 and a spine label
                // 20 long give 2 × 10 + 27 + 20 = 67.
                Dyadic outside = X.Max(inner, bivOuter);
                if (spineLo is Dyadic sp && spineHi is Dyadic sh)
                {
                    outer = X.Max(outer, X.Add(X.Add(X.Add(outside, outside), X.Of(27)), X.Sub(sh, sp)));
                    if (report && X.Add(sp, sh) != X.Add(lane, nextLo))
                    {
                        Bad(ValidationRule.LooseParallelLinks,
                            "the spine's label of the parallel group from " + u + " to " + v + " spans " + X.S(sp) + " to " + X.S(sh) + " along the flow, off the gap's middle " + X.S(X.Half(X.Add(lane, nextLo))), u, v);
                    }
                }
                else
                {
                    outer = X.Max(outer, X.Add(X.Add(inner, bivOuter), X.Of(19)));
                }
            }
            // The result is the largest of the branch lengths and the spine's reservation. With no
            // fork, no join and no labelled bent branch, it can be zero, leaving pairGap to decide
            // the gap.
            return outer;
        }

        /// <summary>
        /// The bands under parallel links: each band's components on one
        /// centre line, the band reserved by its content's outer and inner
        /// reaches from that line, corridors included.
        /// </summary>
        private int[] ParallelBands(Box inner, (Dyadic Lo, Dyadic Hi) lanes, Dictionary<string, int> band)
        {
            (Dyadic innerLo, Dyadic innerHi) = Stack(inner);
            // Members are grouped into bands exactly as in Bands. The difference is that each
            // band's centre line is read from its first component's first member rather than
            // derived from thickness, and is then checked against the reaches.
            int[] drawn = InputSized.Array<int>(_meter, _components.Count, "LooseParallel.drawnBand");
            Dyadic[] outer = InputSized.Array<Dyadic>(_meter, 2, "LooseParallel.outer");
            Dyadic[] reachIn = InputSized.Array<Dyadic>(_meter, 2, "LooseParallel.inner");
            Dyadic[] centre = InputSized.Array<Dyadic>(_meter, 2, "LooseParallel.centre");
            bool[] seen = InputSized.Array<bool>(_meter, 2, "LooseParallel.seen");
            for (int i = 0; i < _components.Count; i++)
            {
                Component component = _components[i];
                _meter.Charge(component.Members.Length);
                drawn[i] = -1;
                int? member = null;
                bool mixed = false;
                foreach (string id in component.Members)
                {
                    if (!band.TryGetValue(id, out int b))
                    {
                        mixed = true;
                    }
                    else if (member is int m && m != b)
                    {
                        mixed = true;
                    }
                    else
                    {
                        member = b;
                    }
                }

                if (mixed || member is not int drawnBand)
                {
                    if (member is not null)
                    {
                        Bad(ValidationRule.LooseTwoBand,
                            $"the loose component {Named(component.Members)} does not lie in one outer band",
                            component.Members[0]);
                    }

                    continue;
                }

                drawn[i] = drawnBand;
                if (drawnBand != _bound[i])
                {
                    Bad(ValidationRule.LooseTwoBand,
                        $"the loose component {Named(component.Members)} lies in {BandName(drawnBand)}; "
                        + $"the context binds it to {BandName(_bound[i])}",
                        component.Members[0]);
                }

                (Dyadic first, _) = Stack(_nodes[component.Members[0]]);
                // axis is the doubled centre of the first member. The first component met in a
                // band fixes that band's centre, and later components must match it.
                Dyadic axis = X.Add(first, Stack(_nodes[component.Members[0]]).Hi);
                if (!seen[drawnBand])
                {
                    (centre[drawnBand], seen[drawnBand]) = (axis, true);
                }
                else if (axis != centre[drawnBand])
                {
                    Bad(ValidationRule.LooseParallelLinks,
                        $"the loose component {Named(component.Members)} lies on another centre line than "
                        + $"the rest of {BandName(drawnBand)}", component.Members[0]);
                }

                Dyadic mid = X.Half(axis);
                _meter.Charge(component.Members.Length + ((long)component.Members.Length * component.Links.Length));
                foreach (string id in component.Members)
                {
                    (Dyadic lo, Dyadic hi) = Stack(_nodes[id]);
                    if (X.Add(lo, hi) != axis)
                    {
                        Bad(ValidationRule.LooseTwoBand,
                            $"loose node {id} spans {X.S(lo)} to {X.S(hi)} on the stacking axis, off its band's "
                            + $"centre line {X.S(mid)}", id);
                    }

                    // Members add their own extent to both reaches, with no pad.
                    Reach(drawnBand, mid, lo, hi, X.Zero, outer, reachIn);
                }

                for (int k = 0; k + 1 < component.Members.Length; k++)
                {
                    bool grouped = PairLinks(component, k) >= 2;
                    foreach (RequestEdge link in component.Links)
                    {
                        if (!string.Equals(link.From.Value, component.Members[k], StringComparison.Ordinal)
                            || !string.Equals(link.To.Value, component.Members[k + 1], StringComparison.Ordinal))
                        {
                            continue;
                        }
                        // A label of an ungrouped link or of a spine must lie on the centre line,
                        // and every label counts toward the reaches. The points of a grouped
                        // non-spine route count as well, padded by 1.5 for half a stroke.
                        bool plain = !grouped || IsSpine(link.Id.Value, component.Members[k], component.Members[k + 1]);
                        if (_labels.TryGetValue(link.Id.Value, out Box at))
                        {
                            (Dyadic lo, Dyadic hi) = Stack(at);
                            if (plain && X.Add(lo, hi) != axis)
                            {
                                Bad(ValidationRule.LooseTwoBand,
                                    "the label of band link " + link.Id.Value + " spans " + X.S(lo) + " to " + X.S(hi)
                                    + " on the stacking axis, off its band's centre line " + X.S(mid), link.Id.Value);
                            }
                            Reach(drawnBand, mid, lo, hi, X.Zero, outer, reachIn);
                        }
                        if (!plain && _routes.TryGetValue(link.Id.Value, out DrawnRoute? route))
                        {
                            _meter.Charge(route.Points.Length);
                            foreach ((float, float) point in route.Points)
                            {
                                Reach(drawnBand, mid, Cross(point), Cross(point), X.Frac(3, 2), outer, reachIn);
                            }
                        }
                    }
                }
            }

            for (int side = 0; side < 2; side++)
            {
                _meter.Charge(1);
                Dyadic edge = side == 0 ? innerLo : innerHi;
                // The lanes start after the band's outer reach, its inner reach and NodeLane, and
                // the band's centre lies one outer reach in from the pool's edge. Example: a band
                // 0 whose only member spans 0 to 40 has mid 20 and both reaches 20, so its centre
                // must be 20 and the lanes start at 48. With no component in a band, the lanes sit
                // at the inner edge.
                Dyadic derived = !seen[side] ? edge : side == 0
                    ? X.Add(X.Add(X.Add(innerLo, outer[0]), reachIn[0]), LooseTwoCheck.NodeLane)
                    : X.Sub(X.Sub(X.Sub(innerHi, outer[1]), reachIn[1]), LooseTwoCheck.NodeLane);
                Dyadic drawnLane = side == 0 ? lanes.Lo : lanes.Hi;
                if (drawnLane != derived)
                {
                    Bad(ValidationRule.LooseParallelLinks,
                        $"the lanes {(side == 0 ? "start" : "end")} at {X.S(drawnLane)} on the stacking axis; "
                        + $"{LooseTwoCheck.BandName(side)} reaches {X.S(outer[side])} away from the lanes and "
                        + $"{X.S(reachIn[side])} toward them, so they {(side == 0 ? "start" : "end")} at {X.S(derived)}");
                }

                Dyadic expected = side == 0 ? X.Add(innerLo, outer[0]) : X.Sub(innerHi, outer[1]);
                if (seen[side] && centre[side] != X.Add(expected, expected))
                {
                    Bad(ValidationRule.LooseParallelLinks,
                        $"{LooseTwoCheck.BandName(side)}'s centre line lies at {X.S(X.Half(centre[side]))}; its "
                        + $"outer reach {X.S(outer[side])} from the pool's edge puts it at {X.S(expected)}");
                }
            }

            return drawn;
        }

        /// <summary>
        /// For band 0, away from the lanes means toward lower stacking coordinates, so away is mid
        /// - lo and toward is hi - mid; band 1 mirrors this. Each reach keeps the largest value
        /// seen, pad included.
        /// </summary>
        private static void Reach(
            int side, Dyadic mid, Dyadic lo, Dyadic hi, Dyadic pad, Dyadic[] outer, Dyadic[] reachIn)
        {
            Dyadic away = side == 0 ? X.Sub(mid, lo) : X.Sub(hi, mid);
            Dyadic toward = side == 0 ? X.Sub(hi, mid) : X.Sub(mid, lo);
            outer[side] = X.Max(outer[side], X.Add(away, pad));
            reachIn[side] = X.Max(reachIn[side], X.Add(toward, pad));
        }
    }
}
