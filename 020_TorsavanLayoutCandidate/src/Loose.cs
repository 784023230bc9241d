using System.Collections.Immutable;
using System.Numerics;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// One component of a loose-bands/2 scope: its members and links, the chain, the attachment to
/// its neighbour, and the band options the enumeration chooses among.
/// </summary>
public sealed record LooseTwoComponent(
    int Index,
    ImmutableArray<NodeId> Members,
    ImmutableArray<EdgeId> Links,
    ImmutableArray<EdgeId> Chain,
    EdgeId Attachment,
    NodeId Neighbour,
    int AttachedEnd,
    bool Outgoing,
    bool StraightOnly,
    ImmutableArray<int> Options)
{
    /// <summary>
    /// Neighbour is a reference, so an unattached component is one built with a null neighbour.
    /// </summary>
    public bool Attached => Neighbour is not null;

    /// <summary>
    /// The pairs of parallel links in the component, each array holding two links. A component
    /// with no pair has this empty.
    /// </summary>
    public ImmutableArray<ImmutableArray<EdgeId>> Parallel { get; init; } = [];
}

/// <summary>
/// A band assignment applied to one component's attachment — the free choice and everything it
/// entails, and nothing else. Edge ids rather than links, because everything placed downstream
/// is keyed by edge and the component's links are already in its record.
/// </summary>
public sealed record LooseTwoPlan(
    EdgeId Edge,
    int Component,
    NodeId Neighbour,
    AttachmentTemplate Template,
    bool Outgoing,
    Side NeighbourSide,
    Dyadic Delta,
    Dyadic PortCross);

/// <summary>
/// Loose-bands/2: a spec with free-port end attachments whose straight and bent links are placed
/// bandwise, and the enumeration of their band assignments.
/// </summary>
public sealed class LooseTwoAnalysis
{
    internal LooseTwoAnalysis(
        string? refusal,
        string detail,
        ImmutableArray<LooseNode> nodes,
        ImmutableArray<LooseTwoComponent> components,
        ImmutableArray<int> flippable,
        ImmutableArray<int> groupOf,
        ImmutableArray<NodeId> groups,
        BigInteger count,
        long spent)
    {
        Refusal = refusal;
        Detail = detail;
        Nodes = nodes;
        Components = components;
        Flippable = flippable;
        GroupOf = groupOf;
        Groups = groups;
        AssignmentCount = count;
        Spent = spent;
    }

    public string? Refusal { get; }
    public string Detail { get; }
    public ImmutableArray<LooseNode> Nodes { get; }
    public ImmutableArray<LooseTwoComponent> Components { get; }

    /// <summary>The choice points, in ascending component index; the enumeration fixes each to its leftmost option and flips them in order.</summary>
    public ImmutableArray<int> Flippable { get; }

    /// <summary>
    /// The number of band assignments in the scope, before the capacity rule is applied; the
    /// bound the ledger carries as the enumeration's size.
    /// </summary>
    public BigInteger AssignmentCount { get; }
    public long Spent { get; }

    /// <summary>Whether any scope component carries a pair of parallel links.</summary>
    public bool Parallel
    {
        get
        {
            foreach (var c in Components)
            {
                // The default check means an uninitialised array is treated as having no pair, not
                // as an error.
                if (!c.Parallel.IsDefaultOrEmpty)
                {
                    return true;
                }
            }

            return false;
        }
    }

    internal ImmutableArray<int> GroupOf { get; }
    internal ImmutableArray<NodeId> Groups { get; }

    /// <summary>
    /// The analysis's band assignments, starting at the leftmost: every component at its first
    /// option.
    /// </summary>
    public LooseTwoAssignments Assignments()
    {
        // A refused analysis has no usable components to enumerate, so asking for assignments is
        // an error rather than an empty sequence.
        if (Refusal is not null)
        {
            throw new InvalidOperationException(
                "a refused loose-bands/2 analysis offers no band assignment: " + Detail);
        }

        return new LooseTwoAssignments(this);
    }

    public long BindingWork(AdmittedContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var request = context.Request;
        // Counted in long and plus one, so an empty request and scope still costs one unit.
        return (long)request.Nodes.Count + request.Edges.Count + request.Lanes.Count
            + context.Records.Length + Components.Length + 1L;
    }

    /// <summary>
    /// The per-node capacity rule over one band vector: counts each containment group's straight
    /// and bent attachments per band, and allows at most one straight attachment per band and at
    /// most two bent ones beyond those a band with no straight attachment absorbs on its own.
    /// Returns the refusal to fold, or null for an admissible assignment.
    /// </summary>
    internal string? CapacityRefusal(ImmutableArray<int> bands, int[] load)
    {
        // load[4 * group + (straight ? 0 : 2) + band]
        for (var i = 0; i < Components.Length; i++)
        {
            var group = GroupOf[i];
            // A negative group marks a component outside every containment group; it adds no load.
            if (group >= 0)
            {
                // The layout is four counters per group: straight band 0, straight band 1, bent
                // band 0, bent band 1. Band values must be 0 or 1, or the count lands in the next
                // group's slots.
                load[4 * group + (Components[i].StraightOnly ? 0 : 2) + bands[i]]++;
            }
        }

        for (var group = 0; group < Groups.Length; group++)
        {
            var a0 = load[4 * group];
            var a1 = load[4 * group + 1];
            var s0 = load[4 * group + 2];
            var s1 = load[4 * group + 3];
            // A band with a straight attachment takes bent ones on its flow-start and flow-end
            // sides; a band without one absorbs its first bent attachment on the facing side, so
            // only the rest count. With a0 = 0, s0 = 3 and a1 = 1, s1 = 1, facing is 2 + 1 = 3 and
            // the assignment is refused.
            var facing = (a0 > 0 ? s0 : Math.Max(s0 - 1, 0)) + (a1 > 0 ? s1 : Math.Max(s1 - 1, 0));

            if (a0 > 1 || a1 > 1 || facing > 2)
            {
                return "LooseAttachmentCapacity: the band assignment puts " + Inv.S(a0 + s0)
                    + " attachment(s) of " + Groups[group].Value + " in band 0 and " + Inv.S(a1 + s1)
                    + " in band 1, " + Inv.S(a0 + a1) + " of them straight decision branches; "
                    + "each band has one side of the neighbour facing it and the flow-start and "
                    + "flow-end sides take one each, never two on one site";
            }
        }

        return null;
    }
}

/// <summary>
/// The analysis's band assignments in leftmost-first order.
/// </summary>
/// <remarks>
/// Every step is charged through one budget, so both the enumeration and the capacity rule's
/// rejections spend against the shared cap.
/// </remarks>
public sealed class LooseTwoAssignments
{
    private readonly LooseTwoAnalysis _analysis;
    private bool _started;
    private int[]? _load;

    // Which of the Flippable positions is at its second option, as a sorted index set with every
    // other at its first — enumerated by size, then in order within a size, so with three choice
    // points the sets run {} < {0} < {1} < {2} < {0,1} < {0,2} < {1,2} < {0,1,2}: the empty set,
    // each component's first option, comes first.
    private int[] _flips = [];

    internal LooseTwoAssignments(LooseTwoAnalysis analysis)
    {
        _analysis = analysis;
        Count = analysis.AssignmentCount;

        // Three fixed units, two per choice point and per component for building the vector, and
        // eight per containment group for the capacity reset and rule.
        StepWork = 3L + 2L * analysis.Flippable.Length + 2L * analysis.Components.Length + 8L * analysis.Groups.Length;
    }

    /// <summary>The assignment count the ledger reports, before the capacity rule.</summary>
    public BigInteger Count { get; }

    /// <summary>The assignments offered so far, including the folded ones.</summary>
    public BigInteger Reached { get; private set; }

    public bool Done { get; private set; }
    public long StepWork { get; }

    /// <summary>
    /// The next band assignment — one option index per component, in component order — with a
    /// skip naming the refusal behind a folded one, or false at the end of the enumeration;
    /// <paramref name="interrupted"/> says whether the cap stopped the offer.
    /// </summary>
    public bool TryNext(StageBudget b, out ImmutableArray<int> bands, out string? skip, out bool interrupted)
    {
        ArgumentNullException.ThrowIfNull(b);

        bands = default;
        skip = null;
        interrupted = false;

        if (Done)
        {
            return false;
        }

        try
        {
            // The step is charged before any state changes, so a stop from the cap leaves the
            // position untouched and the same assignment is offered on the next call.
            b.Charge(StepWork);
        }
        catch (StageBudget.StopException)
        {
            // Done stays false here; only true exhaustion ends the enumeration for good.
            interrupted = true;
            return false;
        }

        // The first call offers the empty set, every component at its first option, without
        // advancing.
        var exhausted = _started ? !Advance(_analysis.Flippable.Length) : false;
        _started = true;
        if (exhausted)
        {
            Done = true;
            return false;
        }

        var components = _analysis.Components;
        var builder = ImmutableArray.CreateBuilder<int>(components.Length);
        foreach (var component in components)
        {
            builder.Add(component.Options[0]);
        }

        foreach (var position in _flips)
        {
            var index = _analysis.Flippable[position];
            // Choice points take option 1, so each flippable component needs at least two options,
            // and all others need at least one.
            builder[index] = components[index].Options[1];
        }

        bands = builder.MoveToImmutable();
        // Reached counts folded assignments too, since the capacity rule runs after it.
        Reached += BigInteger.One;

        _load ??= new int[4 * _analysis.Groups.Length];
        // The buffer is reused across steps, so it must be zeroed before each count; stale counts
        // would refuse admissible assignments.
        Array.Clear(_load);
        skip = _analysis.CapacityRefusal(bands, _load);
        return true;
    }

    /// <summary>Advances <c>_flips</c> to its successor and returns whether there was one — moving to the next size once the current one is exhausted.</summary>
    private bool Advance(int k)
    {
        var size = _flips.Length;
        var slot = size - 1;

        // Find the highest slot not yet at its own maximum, k - size + slot.
        for (; slot >= 0 && _flips[slot] == k - size + slot; slot--)
        {
        }

        if (slot >= 0)
        {
            _flips[slot]++;
            // The slots after the bumped one restart as the smallest increasing run, e.g. {0,2}
            // goes to {1,2}, keeping order within a size.
            for (var j = slot + 1; j < size; j++)
            {
                _flips[j] = _flips[j - 1] + 1;
            }

            return true;
        }

        // The full set was the last one.
        if (size == k)
        {
            return false;
        }

        // The next size starts at its smallest set {0..size}. With k = 0 the empty set is the only
        // one, and the next call returns false at once.
        _flips = new int[size + 1];
        for (var j = 0; j <= size; j++)
        {
            _flips[j] = j;
        }

        return true;
    }
}
