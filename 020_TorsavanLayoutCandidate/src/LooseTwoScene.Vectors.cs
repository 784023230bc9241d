using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Text;

using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// A bent-band candidate for branches that leave and return without toggling.
/// </summary>
public sealed partial class LooseTwoScene
{
    /// <summary>Each component's parallel groups, keyed by the edge of the group's first member.</summary>
    private static ImmutableDictionary<EdgeId, ParallelGroup> ParallelGroups(LooseTwoAnalysis analysis, FrameMap map, ImmutableDictionary<NodeId, (ShapeKind Kind, Size<Slide> Size, Dyadic Rate, long? HintGap)>.Builder nodes, ImmutableDictionary<EdgeId, (EdgeSpec Record, Size<Slide>? Label, Dyadic? HintGap)>.Builder edges, StageBudget b)
    {
        Dictionary<NodeId, Dyadic> halfCross = InputSized.Map<NodeId, Dyadic>(b, nodes.Count, "looseParallel.halfCross", NodeId.Ordinal);
        foreach ((NodeId id, (_, Size<Slide> size, _, _)) in nodes)
        {
            b.Step();
            // The half width in plan units is what the parallel planner uses as each node's cross
            // half-extent.
            halfCross[id] = Half(map.ToPlan(size).Width);
        }
        Dictionary<EdgeId, (Dyadic W, Dyadic H)> labels = InputSized.Map<EdgeId, (Dyadic, Dyadic)>(b, edges.Count, "looseParallel.labels", EdgeId.Ordinal);
        foreach ((EdgeId edge, (_, Size<Slide>? label, _)) in edges)
        {
            b.Step();
            // Edges without a label get no entry, so the planner sees them as labelless.
            if (label is Size<Slide> size)
            {
                Size<Plan> plan = map.ToPlan(size);
                labels[edge] = (plan.Width, plan.Height);
            }
        }
        ImmutableDictionary<EdgeId, ParallelGroup>.Builder bySpine = InputSized.ImmutableMap<EdgeId, ParallelGroup>(b, edges.Count, "looseParallel.bySpine");
        foreach (LooseTwoComponent component in analysis.Components)
        {
            foreach (ParallelGroup group in LooseParallelPlan.Plan(component, halfCross, labels, b))
            {
                // Each group is keyed by the edge of its first member. A group whose first edge
                // matches an existing key replaces the earlier entry.
                bySpine[group.Members[0].Edge] = group;
            }
        }
        return bySpine.ToImmutable();
    }

    private static int GroupOrder((Dyadic X, NodeId Id) p, (Dyadic X, NodeId Id) q)
    {
        // Ties on X fall back to the ordinal id, so sorting is deterministic even when positions
        // coincide.
        int c = p.X.CompareTo(q.X);
        return c != 0 ? c : NodeId.Ordinal.Compare(p.Id, q.Id);
    }

    private static int SpecOrder(NodeSpec p, NodeSpec q) => NodeId.Ordinal.Compare(p.Id, q.Id);

    private static int RunOrder((Dyadic X, NodeId Id, int Position, int Node) p, (Dyadic X, NodeId Id, int Position, int Node) q)
    {
        int c = p.X.CompareTo(q.X);
        // Only X and id decide the order. Position and Node are carried along but never compared.
        return c != 0 ? c : NodeId.Ordinal.Compare(p.Id, q.Id);
    }

    private static string KeyText(ImmutableArray<int> bands, Dyadic before, Dyadic after, Rect<Slide> residual, ImmutableDictionary<NodeId, (ShapeKind Kind, Size<Slide> Size, Dyadic Rate, long? HintGap)> nodes, ImmutableDictionary<EdgeId, (EdgeSpec Record, Size<Slide>? Label, Dyadic? HintGap)> edges, StageBudget b)
    {
        // The whole key is charged up front, including both sorts, so a budget stop happens before
        // any allocation.
        b.Charge(1L + bands.Length + 2L * nodes.Count + 2L * edges.Count + SortWork(nodes.Count) + SortWork(edges.Count));
        List<NodeId> nodeIds = InputSized.List<NodeId>(b, nodes.Count, "looseTwo.keyNodes");
        foreach (NodeId id in nodes.Keys) { nodeIds.Add(id); }
        List<EdgeId> labels = InputSized.List<EdgeId>(b, edges.Count, "looseTwo.keyLabels");
        foreach ((EdgeId id, (_, Size<Slide>? label, _)) in edges)
        {
            // Only edges with labels enter the key. Unlabelled edges add nothing.
            if (label != null) { labels.Add(id); }
        }
        // Sorting makes the key independent of the dictionaries' enumeration order, so equal
        // inputs always give equal keys.
        nodeIds.Sort(NodeId.Ordinal);
        labels.Sort(EdgeId.Ordinal);

        StringBuilder key = new();
        key.Append("loose-bands/2").Append("|bands ");
        for (int i = 0; i < bands.Length; i++) { key.Append(i == 0 ? "" : ",").Append(Inv.S(bands[i])); }
        // Fraction strings keep the dyadic values exact, so values that differ slightly never
        // share a key.
        key.Append("|before ").Append(before.ToFractionString()).Append("|after ").Append(after.ToFractionString());
        key.Append("|residual ").Append(residual.MinX.ToFractionString()).Append(',').Append(residual.MinY.ToFractionString()).Append(',').Append(residual.MaxX.ToFractionString()).Append(',').Append(residual.MaxY.ToFractionString());
        key.Append('|');
        for (int i = 0; i < nodeIds.Count; i++)
        {
            Size<Slide> size = nodes[nodeIds[i]].Size;
            key.Append(i == 0 ? "" : ";").Append(nodeIds[i].Value).Append('=').Append(size.Width.ToFractionString()).Append('x').Append(size.Height.ToFractionString());
        }
        key.Append('|');
        for (int i = 0; i < labels.Count; i++)
        {
            Size<Slide> size = edges[labels[i]].Label!.Value;
            key.Append(i == 0 ? "" : ";").Append(labels[i].Value).Append('=').Append(size.Width.ToFractionString()).Append('x').Append(size.Height.ToFractionString());
        }
        return key.ToString();
    }

    /// <summary>
    /// The site a template puts an end of a band's bundle on: a straight end
    /// on the left for <paramref name="band"/> 0 and on the right for any other
    /// band, a flow end at the bottom, and a contraflow end at the top.
    /// </summary>
    public static Side SiteOf(AttachmentTemplate template, int band) => template switch
    {
        AttachmentTemplate.Straight => band == 0 ? Side.Left : Side.Right,
        AttachmentTemplate.FlowEnd => Side.Bottom,
        _ => Side.Top,
    };

    /// <summary>
    /// The site of a loose band's bundle, which no template provides: the
    /// bottom for band 0 and the top for any other band.
    /// </summary>
    public static Side LooseSideOf(int band) => band == 0 ? Side.Bottom : Side.Top;

    /// <summary>Which target ends are elbows, as an order-independent count.</summary>
    public static int Bends(OrdinalVector vector)
    {
        int bent = 0;
        // This counts the non-straight digits, so it does not depend on where those digits sit in
        // the vector.
        foreach (int digit in vector.Items) { if (digit != (int)AttachmentTemplate.Straight) { ++bent; } }
        return bent;
    }

    /// <summary>The three-branch shapes' deterministic order: fewest bends, then the digit vector.</summary>
    public static int CompareAttachments(OrdinalVector x, OrdinalVector y)
    {
        int compared = Bends(x).CompareTo(Bends(y));
        // Ties on bend count fall back to the vector's own digit comparison.
        return compared != 0 ? compared : x.CompareTo(y);
    }

    /// <summary>
    /// <see cref="CompareAttachments(OrdinalVector, OrdinalVector)"/>, with the
    /// band orders <paramref name="xOrder"/> and <paramref name="yOrder"/>
    /// deciding between equal vectors.
    /// </summary>
    public static int CompareAttachments(OrdinalVector x, OrdinalVector xOrder, OrdinalVector y, OrdinalVector yOrder)
    {
        int compared = CompareAttachments(x, y);
        // The band order only decides between equal vectors, matching the slot walk, which steps
        // orders inside a vector.
        return compared != 0 ? compared : xOrder.CompareTo(yOrder);
    }

    /// <summary>The work each vector the walk tries charges <see cref="StageBudget"/>.</summary>
    public long VectorWork => 1L + 8L * Attached.Length;

    /// <summary>Whether <paramref name="vector"/> is an attachment choice this scene allows.</summary>
    public bool Valid(OrdinalVector vector) => Check(vector) is null;

    /// <summary>
    /// Why <paramref name="vector"/> names no attachment choice of this scene,
    /// as a code and a detail, or <see langword="null"/> when it does.
    /// </summary>
    private (string, string)? Check(OrdinalVector vector)
    {
        if (vector.Length != Attached.Length) { return ("LooseAttachmentVector", $"the attachment vector {vector} names {Inv.S(vector.Length)} templates for {Inv.S(Attached.Length)} attached components"); }
        for (int i = 0; i < Attached.Length; ++i)
        {
            LooseTwoComponent component = Attached[i];
            // Digits outside 0 to 2 are rejected before they are cast to a template, so SiteOf
            // never sees an undefined value.
            if (vector[i] is < 0 or > 2) { return ("LooseAttachmentVector", $"the attachment vector {vector} names no template {Inv.S(vector[i])}"); }
            if (component.StraightOnly && vector[i] != (int)AttachmentTemplate.Straight)
            {
                return ("LooseAttachmentBranchNotStraight", $"the attachment {component.Attachment.Value} leaves the decision {(component.Outgoing ? component.Neighbour : component.Members[component.AttachedEnd]).Value}; a bent attachment out of a decision is a bent decision branch, which no template licenses, so it is straight only");
            }
            Side site = SiteOf((AttachmentTemplate)vector[i], Bands[component.Index]);
            foreach (int peer in _peers[i])
            {
                // Only earlier peers are compared, so each clash of two attachments on one
                // neighbour site is reported once, on the later one.
                if (peer < i && SiteOf((AttachmentTemplate)vector[peer], Bands[Attached[peer].Index]) == site)
                {
                    return ("LooseAttachmentVector", $"the attachments {Attached[peer].Attachment.Value} and {component.Attachment.Value} of {component.Neighbour.Value} both take its {site} site");
                }
            }
        }
        return null;
    }

    /// <summary>The least valid attachment vector.</summary>
    public bool TryFirstVector(StageBudget b, out OrdinalVector vector, out bool interrupted)
    {
        ArgumentNullException.ThrowIfNull(b);
        return Walk(null, b, out vector, out interrupted);
    }

    /// <summary>The least valid attachment vector past <paramref name="after"/>.</summary>
    public bool TryNextVector(OrdinalVector after, StageBudget b, out OrdinalVector vector, out bool interrupted)
    {
        ArgumentNullException.ThrowIfNull(b);
        // A length mismatch is thrown here rather than passed to Walk, where Successor would step
        // a vector of the wrong shape.
        if (after.Length != Attached.Length) { throw new ArgumentException($"the vector {after} has {Inv.S(after.Length)} digits for {Inv.S(Attached.Length)} attached components", nameof(after)); }
        return Walk(after, b, out vector, out interrupted);
    }

    /// <summary>
    /// The least valid digit vector (by <see cref="CompareAttachments(OrdinalVector, OrdinalVector)"/>)
    /// past <paramref name="after"/>, or from the all-straight vector when that
    /// is <see langword="null"/>.
    /// </summary>
    private bool Walk(OrdinalVector? after, StageBudget b, out OrdinalVector vector, out bool interrupted)
    {
        vector = default;
        interrupted = false;
        try
        {
            b.Charge(VectorWork);
            int[] digits;
            if (after is OrdinalVector from)
            {
                // Copy the digits so that stepping them never alters the caller's vector, then
                // step once so that "after" itself is never returned.
                digits = [.. from.Items.AsSpan()];
                if (!Successor(digits)) { return false; }
            }
            else
            {
                // An all-zero vector is the all-straight start. Successor treats digit 0 as the
                // straight template, and the least vector has no bends.
                digits = new int[Attached.Length];
            }
            // Each candidate gets its own array copy, so later Successor steps cannot change a
            // vector already returned.
            do
            {
                OrdinalVector candidate = new([.. digits]);
                if (Check(candidate) is null) { vector = candidate; return true; }
                // The first vector is charged before the loop, and each rejected candidate is
                // charged here. A budget stop anywhere in the loop lands in the catch and is
                // reported as interrupted, not as exhaustion.
                b.Charge(VectorWork);
            }
            while (Successor(digits));
            return false;
        }
        catch (StageBudget.StopException)
        {
            interrupted = true;
            return false;
        }
    }

    /// <summary>The work one band order step charges.</summary>
    public long OrderWork => 1L + 2L * OrderLength;

    /// <summary>
    /// The first slot: the first attachment vector, with <see cref="FirstOrder"/>
    /// beside it.
    /// </summary>
    public bool TryFirstSlot(StageBudget b, out OrdinalVector vector, out OrdinalVector order, out bool interrupted)
    {
        // The order is set before the vector search, so it holds FirstOrder even when no vector is
        // found.
        order = FirstOrder;
        return TryFirstVector(b, out vector, out interrupted);
    }

    /// <summary>
    /// The next slot: the next band order under the same vector, or past the
    /// last order the next vector with <see cref="FirstOrder"/>.
    /// </summary>
    public bool TryNextSlot(OrdinalVector after, OrdinalVector afterOrder, StageBudget b, out OrdinalVector vector, out OrdinalVector order, out bool interrupted)
    {
        ArgumentNullException.ThrowIfNull(b);
        if (afterOrder.Length != OrderLength) { throw new ArgumentException($"the band order {afterOrder} has {Inv.S(afterOrder.Length)} digits for {Inv.S(OrderLength)} order digits", nameof(afterOrder)); }
        vector = after;
        order = afterOrder;
        interrupted = false;
        // With no order digits there is only FirstOrder, so no order step is charged and the call
        // moves straight to the next vector.
        if (OrderLength > 0)
        {
            try { b.Charge(OrderWork); }
            catch (StageBudget.StopException) { interrupted = true; return false; }
            int[] digits = [.. afterOrder.Items.AsSpan()];
            // A new order under the same vector is returned without checking the vector again.
            if (NextOrder(digits)) { order = new([.. digits]); return true; }
        }
        // Once the orders under this vector are exhausted, the next vector restarts at FirstOrder.
        order = FirstOrder;
        return TryNextVector(after, b, out vector, out interrupted);
    }

    /// <summary>
    /// Steps <paramref name="digits"/> to the next band order: the last band's
    /// gap digits first, then its group permutation, then the earlier band's
    /// the same way; false past the last.
    /// </summary>
    private bool NextOrder(int[] digits)
    {
        // The order digits are laid out as band 0 [group permutation][gap digits], then band 1
        // [group permutation][gap digits]. Stepping runs from the right, so band 1 changes fastest
        // and gap digits change faster than the permutation.
        int ceiling = digits.Length;
        for (int band = 1; band >= 0; band--)
        {
            int groups = _groups[band].Length;
            // A band with no groups holds no digits at all, so ceiling stays where it is.
            if (groups == 0) { continue; }
            int floor = ceiling - GapDigitsOf(band);
            for (int position = ceiling - 1; position >= floor; --position)
            {
                // A gap digit ranges from 0 to groups, one value for each of the groups+1 gaps
                // between neighbour groups.
                if (digits[position] < groups)
                {
                    ++digits[position];
                    for (int tail = position + 1; tail < ceiling; ++tail) { digits[tail] = 0; }
                    return true;
                }
            }
            // When the gaps are exhausted they go back to 0 and the carry moves into the
            // permutation digits.
            for (int position = floor; position < ceiling; ++position) { digits[position] = 0; }
            ceiling = floor;
            // A single group has only one arrangement, so no permutation digits are stored for it.
            if (groups >= 2)
            {
                floor = ceiling - groups;
                if (NextPermutation(digits, floor, ceiling)) { return true; }
                // A finished permutation resets to the identity 0..groups-1 and the carry moves on
                // to band 0.
                for (int position = floor; position < ceiling; ++position) { digits[position] = position - floor; }
                ceiling = floor;
            }
        }
        return false;
    }

    /// <summary>The band's unattached runs: the leaving side's for band 0, the returning side's otherwise.</summary>
    private ImmutableArray<int> RunsOf(int band) => band == 0 ? _unattachedBefore : _unattachedAfter;

    /// <summary>The gap digits a band's portion holds: one per unattached run, none without hint gaps or groups.</summary>
    private int GapDigitsOf(int band) => !_hintGap.IsDefaultOrEmpty && !_groups[band].IsEmpty
        ? RunsOf(band).Length
        : 0;

    /// <summary>Steps <paramref name="digits"/> to its next permutation of <c>[<paramref name="start"/>, <paramref name="end"/>)</c>, or false past the last.</summary>
    private static bool NextPermutation(int[] digits, int start, int end)
    {
        // This is the standard lexicographic next permutation. Find the rightmost ascent, swap it
        // with the rightmost larger digit, then reverse the suffix. For example, [0,2,1] becomes
        // [1,0,2]. Once [2,1,0] is reached it returns false and leaves the digits unchanged.
        int i = end - 2;
        while (i >= start && digits[i] >= digits[i + 1]) { --i; }
        if (i < start) { return false; }
        int j = end - 1;
        // This cannot pass i: digits[i+1] > digits[i] guarantees a stop at or after i+1.
        while (digits[j] <= digits[i]) { --j; }
        (digits[i], digits[j]) = (digits[j], digits[i]);
        Array.Reverse(digits, i + 1, end - i - 1);
        return true;
    }

    /// <summary>Why <paramref name="order"/> names no proposal of this scene, or <see langword="null"/> when it does.</summary>
    private string? OrderCheck(OrdinalVector order)
    {
        if (order.Length != OrderLength)
        {
            return $"the band order {order} names {Inv.S(order.Length)} digits for {Inv.S(OrderLength)} order digits";
        }
        int position = 0;
        for (int band = 0; band < 2; ++band)
        {
            int groups = _groups[band].Length;
            if (groups >= 2)
            {
                bool[] seen = new bool[groups];
                for (int end = position; end < position + groups; ++end)
                {
                    // The permutation slice must hold each index from 0 to groups-1 exactly once.
                    if (order[end] < 0 || order[end] >= groups || seen[order[end]])
                    {
                        return $"the band order {order} is not a permutation of the {Inv.S(groups)} neighbour groups of band {Inv.S(band)}";
                    }
                    seen[order[end]] = true;
                }
                position += groups;
            }
            // Gap digits follow the permutation. Without hint gaps the band contributes none,
            // which matches what NextOrder steps through.
            int stops = GapDigitsOf(band);
            for (int digit = 0; digit < stops; ++digit, ++position)
            {
                if (order[position] < 0 || order[position] > groups)
                {
                    return $"the band order {order} gives the unattached run {Analysis.Components[RunsOf(band)[digit]].Members[0].Value} of band {Inv.S(band)} the gap digit {Inv.S(order[position])}; its band has {Inv.S(groups + 1)} gaps, digits 0 to {Inv.S(groups)}";
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Steps <paramref name="digits"/> to the next vector by fewest bends, then
    /// digit order; false past the last.
    /// </summary>
    private static bool Successor(int[] digits)
    {
        // Enumeration order: all vectors with the current bend count in ascending digit order,
        // then the next bend count. For length 2 the order is [0,0], then [0,1], [0,2], [1,0],
        // [2,0], then [1,1], [1,2], [2,1], [2,2].
        int bent = 0;
        foreach (int digit in digits) { if (digit != 0) { ++bent; } }
        int bentBefore = bent;
        for (int position = digits.Length - 1; position >= 0; --position)
        {
            // After this line, bentBefore counts only the bends strictly left of position.
            if (digits[position] != 0) { --bentBefore; }
            if (digits[position] != 2)
            {
                // This is how many bends the tail right of position must hold once this digit is
                // raised. Raising the digit makes it nonzero either way, so it uses one of the
                // bends.
                int tailBent = bent - bentBefore - 1;
                int tailLength = digits.Length - 1 - position;
                if (tailBent >= 0 && tailBent <= tailLength)
                {
                    ++digits[position];
                    // The least tail that keeps the bend count puts its 1s at the far right, for
                    // example [0,2] goes to [1,0] and [0,0,2] goes to [0,1,0].
                    for (int tail = position + 1; tail < digits.Length; ++tail) { digits[tail] = tail >= digits.Length - tailBent ? 1 : 0; }
                    return true;
                }
            }
        }
        // All digits bent and every position at 2 means the whole space is used up.
        if (bent == digits.Length) { return false; }
        // Start the next bend count at its least vector, with 1s in the last bent+1 positions. For
        // example, length 3 with bent 1 gives [0,1,1].
        for (int position = 0; position < digits.Length; ++position) { digits[position] = position >= digits.Length - bent - 1 ? 1 : 0; }
        return true;
    }

    /// <summary>The proposal for <paramref name="vector"/> under <see cref="FirstOrder"/>.</summary>
    internal LooseTwoScene ForProposal(OrdinalVector vector, Dyadic d, StageBudget b, out string? refusal, out string? detail) => ForProposal(vector, FirstOrder, d, b, out refusal, out detail);

    /// <summary>The far run out from the last target's face, everything else off it.</summary>
    internal static Dyadic DepartingReach(Dyadic d) => Add(d, ArrowHalfBase);

    /// <summary>The nearest the detour comes to a target, from its face.</summary>
    internal static Dyadic ArrivingReach(Dyadic d) => Max(Arrival, Add(d, HalfStroke));
}
