using Torsavan.Product.Core.Ai.Interfaces;
using Torsavan.Product.Core.Ai.Models;
using Torsavan.Product.Core.Ai.Models.ChangeOps;
using Torsavan.Product.Core.Ai.Models.Document;
using Torsavan.Product.Core.Ai.Registries;

namespace Torsavan.Product.Core.Ai.Services;

/// <summary>
/// Reconciles a transaction the model built against its start-of-turn document with the document as it now
/// stands — the user may have edited between the snapshot and this apply. The model's edit stands on every
/// entity and every field the user left alone; where both touched the same thing, the user's value holds and
/// the model's rejects with <c>edited-mid-turn</c>. An operation aimed at something the user removed rejects
/// with <c>removed-mid-turn</c>; one aimed at something the model never saw rejects with <c>missing-id</c>.
/// </summary>
/// <remarks>
/// This is a per-turn three-way merge — turn-start intent, turn-end current state, the model's change-set.
/// </remarks>
public static class ConflictResolver
{
    private sealed class WorkingState
    {
        public List<LogicalNode> Nodes { get; init; } = [];
        public List<LogicalEdge> Edges { get; init; } = [];
        public List<LogicalGroup> Groups { get; init; } = [];
        public Dictionary<string, NodeOverride> NodeOverrides { get; init; } = new(StringComparer.Ordinal);
        public Dictionary<string, EdgeOverride> EdgeOverrides { get; init; } = new(StringComparer.Ordinal);
        public string? LayoutAlgorithm { get; set; }
        public string? LayoutDirection { get; set; }
        public Dictionary<string, List<LayoutConstraint>>? LayoutConstraints { get; set; }
        public LogicalContext? Context { get; set; }

        /// <summary>
        /// Edges may end on a group as well as a node, so both lists are searched.
        /// </summary>
        public bool HasEndpoint(string id) =>
            Nodes.Any(n => n.Id == id) || Groups.Any(g => g.Id == id);

        public string? NodeLabel(string id) => Nodes.FirstOrDefault(n => n.Id == id)?.Label;

        /// <summary>
        /// A rejection's subject names the line by its endpoints' labels, falling back to the labels they had
        /// at the start of the turn when they are no longer present.
        /// </summary>
        public string? EdgeSubject(LogicalEdge edge, Merge merge) =>
            MidTurnEdits.EdgeSubject(edge, id => NodeLabel(id) ?? merge.Edits.NodeLabelAtStart(id));

        public static WorkingState From(TorsavanDocument doc)
        {
            var state = new WorkingState
            {
                Context = doc.Logical.Context,
                LayoutAlgorithm = doc.Overrides.Layout?.Algorithm,
                LayoutDirection = doc.Overrides.Layout?.Direction,
            };
            // Fresh lists from the immutable document — the document's lists are never aliased into the result.
            state.Nodes.AddRange(doc.Logical.Nodes);
            state.Edges.AddRange(doc.Logical.Edges);
            state.Groups.AddRange(doc.Logical.Groups);
            foreach (var (k, v) in doc.Overrides.Nodes) state.NodeOverrides[k] = v;
            foreach (var (k, v) in doc.Overrides.Edges) state.EdgeOverrides[k] = v;
            var constraints = doc.Overrides.Layout?.Constraints;
            if (constraints is not null)
            {
                state.LayoutConstraints = new Dictionary<string, List<LayoutConstraint>>(StringComparer.Ordinal);
                foreach (var (k, list) in constraints)
                    state.LayoutConstraints[k] = list.ToList();
            }
            return state;
        }

        public TorsavanDocument ToDocument(TorsavanDocument before)
        {
            var logical = new Logical(Nodes.ToList(), Edges.ToList(), Groups.ToList(), Context);
            LayoutOverride? layout = null;
            // The layout override is dropped when all three parts are empty, so a merge that
            // clears the constraints does not leave an empty layout behind.
            if (LayoutAlgorithm is not null || LayoutDirection is not null || (LayoutConstraints is { Count: > 0 }))
            {
                Dictionary<string, IReadOnlyList<LayoutConstraint>>? constraints = null;
                var c = LayoutConstraints;
                if (c is { Count: > 0 })
                {
                    constraints = new Dictionary<string, IReadOnlyList<LayoutConstraint>>(StringComparer.Ordinal);
                    foreach (var (k, list) in c)
                        constraints[k] = list;
                }
                layout = new LayoutOverride(LayoutAlgorithm, LayoutDirection, constraints);
            }
            var overrides = new Overrides(
                new Dictionary<string, NodeOverride>(NodeOverrides, StringComparer.Ordinal),
                new Dictionary<string, EdgeOverride>(EdgeOverrides, StringComparer.Ordinal),
                layout);
            // Only Logical and Overrides are replaced. Every other property of before carries over
            // unchanged.
            return before with { Logical = logical, Overrides = overrides };
        }
    }

    /// <summary>
    /// Accumulates the merge as it layers the model's change-set over the working state. A transaction that
    /// sets out to change two things but finds its only target removed would otherwise land as nothing but
    /// silence — no reply, no write, no history entry — which reads as the feature being broken. Tracking how
    /// much of the model's intent actually landed lets the merge report <see cref="OutcomeStatus.Rejected"/>:
    /// a turn that runs and is refused says so, out loud.
    /// </summary>
    private sealed class Merge
    {
        private int _changes;
        private int _dropped;
        private readonly Dictionary<string, string?> _leftOut = new(StringComparer.Ordinal);

        public Merge(MidTurnEdits edits) => Edits = edits;

        public MidTurnEdits Edits { get; }

        public void CountChange(int count = 1) => _changes += count;

        public void CountDropped(int count = 1) => _dropped += count;

        /// <summary>
        /// Records something the model added that was left out because the user removed the group it was
        /// meant to go into; later operations aimed at it reject as <c>group-removed-mid-turn</c>.
        /// </summary>
        public void LeaveOut(string id, string? label)
        {
            _leftOut[id] = label;
            CountDropped();
        }

        public bool WasLeftOut(string id) => _leftOut.ContainsKey(id);

        public bool EndpointRemoved(string id) => Edits.WasRemoved("node", id) || Edits.WasRemoved("group", id);

        /// <summary>
        /// <paramref name="edgeId"/> names an edge the user changed or added this turn.
        /// </summary>
        public bool WorkedOn(string edgeId) =>
            Edits.Touched("edge", edgeId) || Edits.AddedMidTurn("edge", edgeId);

        public string? LeftOutLabel(string id) => _leftOut.TryGetValue(id, out var label) ? label : null;

        /// <summary>
        /// Most of the model's intent killed means what is left is as likely user noise as the model's
        /// ask. A transaction that set out to link five things and found three of its targets gone is a
        /// fragment, not a read.
        /// </summary>
        public bool LeavesFragment => _dropped * 2 > _changes;

        /// <summary>
        /// Leaves <paramref name="requested"/> unset — keeping <paramref name="current"/> — when the user
        /// changed the field this turn. <c>true</c> only when a non-null, actually-differing value yielded;
        /// the caller records the rejection.
        /// </summary>
        public bool Yield(string kind, string id, string field, ref string? requested, string? current)
        {
            // A request equal to the current value is not a conflict, so it never yields and never
            // produces a rejection.
            if (requested is null || string.Equals(requested, current, StringComparison.Ordinal))
                return false;
            if (!Edits.FieldChanged(kind, id, field))
                return false;

            requested = null;
            return true;
        }
    }

    private static readonly IReadOnlyList<RejectedOp> NoRejections = [];

    /// <summary>Bounded match time for style-value pattern checks.</summary>
    private static readonly TimeSpan StylePatternMatchTimeout = TimeSpan.FromMilliseconds(100);

    public static (TorsavanDocument, TransactionOutcome) Resolve(
        TorsavanDocument before,
        TorsavanAiTransaction transaction,
        TorsavanKindRegistry kindRegistry,
        TorsavanStyleRegistries styleRegistries,
        TorsavanDocument turnStart,
        ILayoutValidator? engineValidator = null)
    {
        if (before is null) throw new ArgumentNullException(nameof(before));
        if (transaction is null) throw new ArgumentNullException(nameof(transaction));
        if (kindRegistry is null) throw new ArgumentNullException(nameof(kindRegistry));
        if (styleRegistries is null) throw new ArgumentNullException(nameof(styleRegistries));
        if (turnStart is null) throw new ArgumentNullException(nameof(turnStart));

        // The mid-turn edits are the difference from turnStart to before. Every yield and removal
        // check below reads from them, not from the working state.
        var merge = new Merge(MidTurnEdits.Between(turnStart, before));

        // A repeated new id anywhere across nodes, edges and groups rejects the whole transaction
        // before anything is applied. Ids share one namespace because edge endpoints can name
        // either nodes or groups.
        if (HasDuplicateNewIds(transaction))
        {
            var rejections = new[] { new RejectedOp("transaction", "duplicate-id") };
            return (before, new TransactionOutcome(OutcomeStatus.Rejected, rejections));
        }

        var w = WorkingState.From(before);
        var opRejections = new List<RejectedOp>();

        ApplyLogicalChanges(transaction.LogicalChanges, w, opRejections, merge);
        ApplyPresentationChanges(transaction.PresentationChanges, w, opRejections, kindRegistry, styleRegistries, merge);

        if (merge.LeavesFragment)
        {
            // A turn that found most of what it set out to change already gone leaves something that reads
            // nothing like was ordered — "wire these" must not land when every node it meant was deleted.
            // The turn rejects outright, same as a stale document.
            var doomed = new List<RejectedOp> { new("transaction", "stale-hash") };
            doomed.AddRange(opRejections);
            return (before, new TransactionOutcome(OutcomeStatus.Rejected, doomed));
        }

        var merged = w.ToDocument(before);

        // Backstop: when the engine would not lay out the merged document, the whole transaction rejects so
        // render still sees the pre-merge document.
        if (engineValidator is not null && !engineValidator.IsLayoutable(merged, out _))
        {
            var structuralRejections = new[] { new RejectedOp("transaction", "unlayable-graph") };
            return (before, new TransactionOutcome(OutcomeStatus.Rejected, structuralRejections));
        }

        // Applied means nothing was refused. PartiallyApplied means the merged document is returned with
        // some ops refused.
        var status = opRejections.Count == 0 ? OutcomeStatus.Applied : OutcomeStatus.PartiallyApplied;
        return (merged, new TransactionOutcome(status, opRejections.Count > 0 ? opRejections : NoRejections));
    }

    private static bool HasDuplicateNewIds(TorsavanAiTransaction transaction)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var changes = transaction.LogicalChanges;
        if (changes is null) return false;

        if (changes.AddNodes is { } addNodes)
            foreach (var op in addNodes)
                if (!seen.Add(op.Id)) return true;

        if (changes.AddEdges is { } addEdges)
            foreach (var op in addEdges)
                if (!seen.Add(op.Id)) return true;

        if (changes.AddGroups is { } addGroups)
            foreach (var op in addGroups)
                if (!seen.Add(op.Id)) return true;

        return false;
    }

    // ---- Logical changes --------------------------------------------------

    private static void ApplyLogicalChanges(
        LogicalChanges? changes, WorkingState w, List<RejectedOp> rejections, Merge merge)
    {
        if (changes is null) return;

        // Groups first, then nodes, then edges — a new node's parentGroupId and a new edge's endpoints may
        // name a group or node this same turn creates, and that is valid. A group's removal is processed
        // after edges/nodes: removing it earlier would strand nodes whose parentGroupId points at it this
        // same turn.
        if (changes.AddGroups is { } addGroups)
            foreach (var op in addGroups)
            {
                merge.CountChange();

                var parentGroupId = op.ParentGroupId;
                if (parentGroupId is not null && merge.Edits.WasRemoved("group", parentGroupId))
                {
                    // The group still lands, at the root, since its intended parent is gone.
                    rejections.Add(new($"addGroups:{op.Id}", "removed-mid-turn", op.Label));
                    parentGroupId = null;
                }

                // Adding a group never drops intent, even when the parent is gone, so this is not
                // counted as dropped.
                w.Groups.Add(new LogicalGroup(op.Id, op.Label, op.Kind, parentGroupId, op.Orient, op.HdrPos));
            }

        if (changes.AddNodes is { } addNodes)
            foreach (var op in addNodes)
            {
                merge.CountChange();

                // A node bound for a removed group is left out, not moved to the root as an added
                // group is. LeaveOut records it so later edges and updates aimed at it reject as
                // group-removed-mid-turn instead of missing-id.
                if (op.GroupId is { } added && merge.Edits.WasRemoved("group", added))
                {
                    merge.LeaveOut(op.Id, op.Label);
                    rejections.Add(new($"addNodes:{op.Id}", "group-removed-mid-turn", op.Label));
                    continue;
                }

                w.Nodes.Add(new LogicalNode(op.Id, op.Kind, op.Label, op.GroupId));
                if (!string.IsNullOrWhiteSpace(op.IconName))
                {
                    var existing = w.NodeOverrides.TryGetValue(op.Id, out var e) ? e : new NodeOverride();
                    // The icon is stored as a node override, not on the logical node, and it
                    // merges with any override already held under this id.
                    w.NodeOverrides[op.Id] = existing with { Icon = new NodeIcon(op.IconName) };
                }
            }

        if (changes.AddEdges is { } addEdges)
            foreach (var op in addEdges)
            {
                merge.CountChange();
                if (EndpointsExist(op, w, rejections, merge))
                    w.Edges.Add(new LogicalEdge(op.Id, op.From, op.To, op.Label, op.FromAnchor, op.ToAnchor));
            }

        if (changes.UpdateGroups is { } updateGroups)
            foreach (var op in updateGroups) ApplyUpdateGroup(op, w, rejections, merge);

        if (changes.UpdateNodes is { } updateNodes)
            foreach (var op in updateNodes) ApplyUpdateNode(op, w, rejections, merge);

        if (changes.UpdateEdges is { } updateEdges)
            foreach (var op in updateEdges) ApplyUpdateEdge(op, w, rejections, merge);

        if (changes.RemoveEdges is { } removeEdges)
            foreach (var op in removeEdges) ApplyRemoveEdge(op, w, rejections, merge);

        if (changes.RemoveNodes is { } removeNodes)
            foreach (var op in removeNodes) ApplyRemoveNode(op, w, rejections, merge);

        if (changes.RemoveGroups is { } removeGroups)
            foreach (var op in removeGroups) ApplyRemoveGroup(op, w, rejections, merge);
    }

    private static bool EndpointsExist(
        AddEdgeOp op, WorkingState w, List<RejectedOp> rejections, Merge merge)
    {
        var missing = new[] { op.From, op.To }.FirstOrDefault(id => !w.HasEndpoint(id));
        if (missing is null) return true;

        // A sentence that names the missing end reads as a complaint about an id the user never typed, so the
        // line's own subject is what's said — by its label, else by its endpoints' labels where known.
        var subject = op.Label ?? MidTurnEdits.EdgeSubject(new LogicalEdge(op.Id, op.From, op.To, null, null, null),
            id => w.NodeLabel(id) ?? merge.LeftOutLabel(id) ?? merge.Edits.NodeLabelAtStart(id));
        // An edge whose endpoint was left out is itself left out. Later ops on this edge then
        // reject the same way, and it is counted as dropped once, inside LeaveOut.
        if (merge.WasLeftOut(missing))
        {
            merge.LeaveOut(op.Id, null);
            rejections.Add(new($"addEdges:{op.Id}", "group-removed-mid-turn", subject));
        }
        else if (merge.EndpointRemoved(missing))
        {
            merge.CountDropped();
            rejections.Add(new($"addEdges:{op.Id}", "removed-mid-turn", subject));
        }
        else
        {
            rejections.Add(new($"addEdges:{op.Id}", "missing-id", subject));
        }
        return false;
    }

    private static void RejectMissing(
        string opId, string kind, string id, List<RejectedOp> rejections, Merge merge, int weight = 1)
    {
        if (merge.WasLeftOut(id))
        {
            // The weight lets a style op with several changes count each one as dropped, which
            // matches how CountChange counted them in ApplySetStyle.
            merge.CountDropped(weight);
            rejections.Add(new(opId, "group-removed-mid-turn"));
            return;
        }

        if (merge.Edits.WasRemoved(kind, id))
        {
            merge.CountDropped(weight);
            // "That edit didn't land" is true of removal too — say which. A line the user re-pointed is still
            // there, aimed somewhere else, so it reads as edited rather than removed.
            var reason = kind == "edge" && merge.Edits.EdgeWasReshaped(id) ? "edited-mid-turn" : "removed-mid-turn";
            rejections.Add(new(opId, reason, merge.Edits.SubjectAtStart(kind, id)));
        }
        else
        {
            rejections.Add(new(opId, "missing-id"));
        }
    }

    /// <summary>
    /// A remove the model asks for is satisfied by the user having done it mid-turn: the intent already holds
    /// on disk. A line the user re-pointed does not count as removed.
    /// </summary>
    private static bool AlreadyRemoved(string kind, string id, Merge merge) =>
        merge.Edits.WasRemoved(kind, id) && !(kind == "edge" && merge.Edits.EdgeWasReshaped(id));

    private static void ApplyUpdateNode(
        UpdateNodeOp op, WorkingState w, List<RejectedOp> rejections, Merge merge)
    {
        merge.CountChange();

        var idx = w.Nodes.FindIndex(n => n.Id == op.Id);
        if (idx < 0)
        {
            RejectMissing($"updateNodes:{op.Id}", "node", op.Id, rejections, merge);
            return;
        }

        var cur = w.Nodes[idx];
        var label = op.Label;
        var kind = op.Kind;
        var groupId = op.GroupId;

        var yielded = false;
        yielded |= merge.Yield("node", op.Id, "label", ref label, cur.Label);
        yielded |= merge.Yield("node", op.Id, "kind", ref kind, cur.Kind);
        yielded |= merge.Yield("node", op.Id, "groupId", ref groupId, cur.GroupId);
        if (yielded)
            rejections.Add(new($"updateNodes:{op.Id}", "edited-mid-turn", cur.Label));

        // This check runs after the yields. A groupId already nulled by a user's groupId edit
        // skips it, so a single op gets at most one rejection for that field.
        if (groupId is not null && merge.Edits.WasRemoved("group", groupId))
        {
            rejections.Add(new($"updateNodes:{op.Id}", "removed-mid-turn", cur.Label));
            groupId = null;
            yielded = true;
        }

        // This counts as dropped only when a yield or a removed group emptied the op. An op that
        // arrives with every field null is a no-op and is not counted as dropped.
        if (yielded && label is null && kind is null && groupId is null)
        {
            merge.CountDropped();
            return;
        }

        // A yielded null means "the user's value stands" — ?? restores cur's, where the op's null would erase it.
        w.Nodes[idx] = cur with
        {
            Label = label ?? cur.Label,
            Kind = kind ?? cur.Kind,
            GroupId = groupId ?? cur.GroupId,
        };
    }

    private static void ApplyUpdateEdge(
        UpdateEdgeOp op, WorkingState w, List<RejectedOp> rejections, Merge merge)
    {
        merge.CountChange();

        var idx = w.Edges.FindIndex(e => e.Id == op.Id);
        if (idx < 0)
        {
            RejectMissing($"updateEdges:{op.Id}", "edge", op.Id, rejections, merge);
            return;
        }

        var cur = w.Edges[idx];
        var from = op.From;
        var to = op.To;
        var label = op.Label;
        var fromAnchor = op.FromAnchor;
        var toAnchor = op.ToAnchor;

        var yielded = false;
        yielded |= merge.Yield("edge", op.Id, "from", ref from, cur.From);
        yielded |= merge.Yield("edge", op.Id, "to", ref to, cur.To);
        yielded |= merge.Yield("edge", op.Id, "label", ref label, cur.Label);
        // Anchor yields are left out of "yielded", so a user-edited anchor is kept quietly, with
        // no edited-mid-turn rejection and no dropped count. The yielded anchor comes back as
        // null, and the merge below keeps the current anchor.
        merge.Yield("edge", op.Id, "fromAnchor", ref fromAnchor, cur.FromAnchor);
        merge.Yield("edge", op.Id, "toAnchor", ref toAnchor, cur.ToAnchor);

        // Re-pointed onto an endpoint that was removed or left out this turn: the whole update drops and the
        // rejection names the line as it currently stands.
        var gone = new[] { from, to }.FirstOrDefault(id => id is not null && !w.HasEndpoint(id));
        if (gone is not null)
        {
            if (merge.WasLeftOut(gone) || merge.EndpointRemoved(gone))
            {
                merge.CountDropped();
                rejections.Add(new($"updateEdges:{op.Id}", merge.WasLeftOut(gone) ? "group-removed-mid-turn" : "removed-mid-turn", w.EdgeSubject(cur, merge)));
                return;
            }
            rejections.Add(new($"updateEdges:{op.Id}", "missing-id", w.EdgeSubject(cur, merge)));
            return;
        }

        // A null op field means "keep the old value" — if the user yielded a field it stays old, but the
        // change as a whole may still be worth keeping via the other fields.
        var keeps = from is null && to is null && label is null && fromAnchor is null && toAnchor is null;
        if (yielded)
        {
            rejections.Add(new($"updateEdges:{op.Id}", "edited-mid-turn", w.EdgeSubject(cur, merge)));
            if (keeps)
            {
                merge.CountDropped();
                return;
            }
        }
        // If nothing yielded and every field was null from the start, the update is a no-op. It is
        // not counted as dropped.
        if (keeps) return;

        w.Edges[idx] = cur with
        {
            From = from ?? cur.From,
            To = to ?? cur.To,
            Label = label ?? cur.Label,
            FromAnchor = fromAnchor ?? cur.FromAnchor,
            ToAnchor = toAnchor ?? cur.ToAnchor,
        };
    }

    private static void ApplyUpdateGroup(
        UpdateGroupOp op, WorkingState w, List<RejectedOp> rejections, Merge merge)
    {
        merge.CountChange();

        var idx = w.Groups.FindIndex(g => g.Id == op.Id);
        if (idx < 0)
        {
            RejectMissing($"updateGroups:{op.Id}", "group", op.Id, rejections, merge);
            return;
        }

        var cur = w.Groups[idx];
        var label = op.Label;
        var kind = op.Kind;
        var parentGroupId = op.ParentGroupId;
        var orient = op.Orient;
        var hdrPos = op.HdrPos;

        var yielded = false;
        yielded |= merge.Yield("group", op.Id, "label", ref label, cur.Label);
        yielded |= merge.Yield("group", op.Id, "kind", ref kind, cur.Kind);
        yielded |= merge.Yield("group", op.Id, "parentGroupId", ref parentGroupId, cur.ParentGroupId);
        yielded |= merge.Yield("group", op.Id, "orient", ref orient, cur.Orient);
        yielded |= merge.Yield("group", op.Id, "hdrPos", ref hdrPos, cur.HdrPos);
        if (yielded)
            rejections.Add(new($"updateGroups:{op.Id}", "edited-mid-turn", cur.Label));

        // Re-parented under a group the user removed this turn: the model's change yields to the
        // user's. Without this, a model change to a doomed group's parent would re-introduce a
        // reference to the doomed group.
        if (parentGroupId is not null && merge.Edits.WasRemoved("group", parentGroupId))
        {
            rejections.Add(new($"updateGroups:{op.Id}", "removed-mid-turn", cur.Label));
            parentGroupId = null;
            yielded = true;
        }

        if (yielded && label is null && kind is null && parentGroupId is null && orient is null && hdrPos is null)
        {
            merge.CountDropped();
            return;
        }

        w.Groups[idx] = cur with
        {
            Label = label ?? cur.Label,
            Kind = kind ?? cur.Kind,
            ParentGroupId = parentGroupId ?? cur.ParentGroupId,
            Orient = orient ?? cur.Orient,
            HdrPos = hdrPos ?? cur.HdrPos,
        };
    }

    private static void ApplyRemoveEdge(
        RemoveOp op, WorkingState w, List<RejectedOp> rejections, Merge merge)
    {
        merge.CountChange();

        var idx = w.Edges.FindIndex(e => e.Id == op.Id);
        if (idx < 0)
        {
            // The user already removed this edge, so the model's intent holds. There is no
            // rejection, and it is not counted as dropped, though it was counted as a change
            // above.
            if (AlreadyRemoved("edge", op.Id, merge)) return;
            RejectMissing($"removeEdges:{op.Id}", "edge", op.Id, rejections, merge);
            return;
        }

        // The user changed this edge this turn; removing it from under them would silently discard their
        // edit, so the edge stays.
        if (merge.Edits.Touched("edge", op.Id))
        {
            merge.CountDropped();
            rejections.Add(new($"removeEdges:{op.Id}", "edited-mid-turn", w.EdgeSubject(w.Edges[idx], merge)));
            return;
        }

        // Its overrides go with it so EdgeOverrides never keeps a key for an edge that no longer
        // exists.
        w.Edges.RemoveAll(e => e.Id == op.Id);
        w.EdgeOverrides.Remove(op.Id);
    }

    private static void ApplyRemoveNode(
        RemoveOp op, WorkingState w, List<RejectedOp> rejections, Merge merge)
    {
        merge.CountChange();

        var idx = w.Nodes.FindIndex(n => n.Id == op.Id);
        if (idx < 0)
        {
            if (AlreadyRemoved("node", op.Id, merge)) return;
            RejectMissing($"removeNodes:{op.Id}", "node", op.Id, rejections, merge);
            return;
        }

        // A node the user changed this turn stays; the rejection names it by its current label.
        if (merge.Edits.Touched("node", op.Id))
        {
            merge.CountDropped();
            rejections.Add(new($"removeNodes:{op.Id}", "edited-mid-turn", w.Nodes[idx].Label));
            return;
        }

        // Deleting a node deletes its edges as well, so an attached edge the user worked on this turn keeps
        // the node in place.
        var workedOnEdge = w.Edges.FirstOrDefault(e => (e.From == op.Id || e.To == op.Id) && merge.WorkedOn(e.Id));
        if (workedOnEdge is not null)
        {
            merge.CountDropped();
            rejections.Add(new($"removeNodes:{op.Id}", "edited-mid-turn", w.EdgeSubject(workedOnEdge, merge)));
            return;
        }

        w.Nodes.RemoveAll(n => n.Id == op.Id);
        RemoveEdgesEndingOn(op.Id, w);
        w.NodeOverrides.Remove(op.Id);
        if (w.LayoutConstraints is not null)
        {
            w.LayoutConstraints.Remove(op.Id);
            // The keys are copied with ToList because entries are removed and replaced while
            // iterating.
            foreach (var key in w.LayoutConstraints.Keys.ToList())
            {
                var filtered = w.LayoutConstraints[key].Where(c => c.AnchorId != op.Id).ToList();
                if (filtered.Count == 0) w.LayoutConstraints.Remove(key);
                else w.LayoutConstraints[key] = filtered;
            }
        }
    }

    private static void RemoveEdgesEndingOn(string id, WorkingState w)
    {
        // Incident edges are gathered before RemoveAll so their overrides can be cleared too.
        // Otherwise EdgeOverrides would keep entries for edges that no longer exist.
        var removedEdgeIds = w.Edges.Where(e => e.From == id || e.To == id).Select(e => e.Id).ToList();
        w.Edges.RemoveAll(e => e.From == id || e.To == id);
        foreach (var edgeId in removedEdgeIds) w.EdgeOverrides.Remove(edgeId);
    }

    private static void ApplyRemoveGroup(
        RemoveOp op, WorkingState w, List<RejectedOp> rejections, Merge merge)
    {
        merge.CountChange();

        var idx = w.Groups.FindIndex(g => g.Id == op.Id);
        if (idx < 0)
        {
            if (AlreadyRemoved("group", op.Id, merge)) return;
            RejectMissing($"removeGroups:{op.Id}", "group", op.Id, rejections, merge);
            return;
        }

        // A group the user changed this turn stays; the rejection names it by its current label.
        if (merge.Edits.Touched("group", op.Id))
        {
            merge.CountDropped();
            rejections.Add(new($"removeGroups:{op.Id}", "edited-mid-turn", w.Groups[idx].Label));
            return;
        }

        // A node or group the user moved into this group, or added to it, this turn keeps the group in place;
        // the rejection names that child.
        var childNode = w.Nodes.FirstOrDefault(n => n.GroupId == op.Id &&
            (merge.Edits.FieldChanged("node", n.Id, "groupId") || merge.Edits.AddedMidTurn("node", n.Id)));
        if (childNode is not null)
        {
            merge.CountDropped();
            rejections.Add(new($"removeGroups:{op.Id}", "edited-mid-turn", childNode.Label));
            return;
        }

        var childGroup = w.Groups.FirstOrDefault(g => g.ParentGroupId == op.Id &&
            (merge.Edits.FieldChanged("group", g.Id, "parentGroupId") || merge.Edits.AddedMidTurn("group", g.Id)));
        if (childGroup is not null)
        {
            merge.CountDropped();
            rejections.Add(new($"removeGroups:{op.Id}", "edited-mid-turn", childGroup.Label));
            return;
        }

        // Its edges go with it, so an attached edge the user worked on this turn keeps the group in place.
        var workedOnEdge = w.Edges.FirstOrDefault(e => (e.From == op.Id || e.To == op.Id) && merge.WorkedOn(e.Id));
        if (workedOnEdge is not null)
        {
            merge.CountDropped();
            rejections.Add(new($"removeGroups:{op.Id}", "edited-mid-turn", w.EdgeSubject(workedOnEdge, merge)));
            return;
        }

        // Child groups whose ParentGroupId names this group and nodes inside it are moved to the
        // root here; edges ending on it go with it, along with their overrides.
        w.Groups.RemoveAll(g => g.Id == op.Id);
        for (var i = 0; i < w.Groups.Count; i++)
            if (w.Groups[i].ParentGroupId == op.Id) w.Groups[i] = w.Groups[i] with { ParentGroupId = null };
        RemoveEdgesEndingOn(op.Id, w);
        // Orphan any node that still references it
        for (var i = 0; i < w.Nodes.Count; i++)
            if (w.Nodes[i].GroupId == op.Id) w.Nodes[i] = w.Nodes[i] with { GroupId = null };
    }

    // ---- Presentation changes --------------------------------------------

    private static void ApplyPresentationChanges(
        PresentationChanges? changes,
        WorkingState w,
        List<RejectedOp> rejections,
        TorsavanKindRegistry kindRegistry,
        TorsavanStyleRegistries styleRegistries,
        Merge merge)
    {
        if (changes is null) return;

        if (changes.SetStyle is { } setStyle)
            foreach (var op in setStyle) ApplySetStyle(op, w, rejections, styleRegistries, merge);

        if (changes.SetLayout is { } setLayouts)
            foreach (var op in setLayouts) ApplySetLayout(op, w, rejections, kindRegistry, merge);
    }

    private static void ApplySetStyle(
        SetStyleOp op, WorkingState w, List<RejectedOp> rejections, TorsavanStyleRegistries styleRegistries, Merge merge)
    {
        // Each change in the op counts once, so a missing target must drop the same count. That is
        // why RejectMissing gets op.Changes.Count as its weight.
        merge.CountChange(op.Changes.Count);

        var (targetKind, exists) = op.Target switch
        {
            NodeStyleTarget nst => ("node", w.Nodes.Any(n => n.Id == nst.Id)),
            EdgeStyleTarget est => ("edge", w.Edges.Any(e => e.Id == est.Id)),
            _ => ("unknown", false),
        };

        if (!exists)
        {
            RejectMissing($"setStyle:{targetKind}:{op.Target.Id}", targetKind, op.Target.Id, rejections, merge, op.Changes.Count);
            return;
        }

        foreach (var change in op.Changes)
        {
            // Derive dim from runtime type — no wire-format _t discriminator.
            var (dim, registry) = change switch
            {
                ColorChange => ("color", styleRegistries.Color),
                LineChange => ("line", styleRegistries.Line),
                ArrowheadChange => ("arrowhead", styleRegistries.Arrowhead),
                _ => ("unknown", new StyleDimRegistry(new HashSet<string>(), null)),
            };

            // Target-shape gating: skip dims the target kind doesn't support rather than emitting a
            // rejection per (target,dim) pair. A node has no line or arrowhead overrides, so those
            // changes land on edges only.
            if (!IsDimSupportedForTarget(targetKind, dim)) { continue; }

            // Validate against the registry's semantic vocabulary and optional literal patterns.
            // Unknown intents reject with "unknown-intent" before the merge applies.
            if (!IsKnownStyleValue(change.Value, registry))
            {
                rejections.Add(new($"setStyle:{targetKind}:{op.Target.Id}:{dim}", "unknown-intent"));
                continue;
            }

            if (YieldsStyle(op.Target, change, w, merge))
            {
                merge.CountDropped();
                var subject = op.Target is EdgeStyleTarget edst
                    ? w.EdgeSubject(w.Edges.First(e => e.Id == edst.Id), merge)
                    : w.NodeLabel(op.Target.Id);
                rejections.Add(new($"setStyle:{targetKind}:{op.Target.Id}:{dim}", "edited-mid-turn", subject));
                continue;
            }

            ApplyStyleField(op.Target, change, w);
        }
    }

    /// <summary>
    /// Returns <c>true</c> when the user changed, since the turn began, the exact field this style change
    /// would overwrite — the one case where leaving it alone is the right outcome, because it leaves the
    /// user's value standing. A field the user didn't touch holds the model's change in full.
    /// </summary>
    private static bool YieldsStyle(
        StyleTarget target, StyleChange change, WorkingState w, Merge merge)
    {
        // These field names ("fill", "color", "style", "arrowEnd") must match what MidTurnEdits
        // uses to report field changes. A mismatch would make style yields never fire.
        var (kind, field, current) = target switch
        {
            NodeStyleTarget nst when change is ColorChange =>
                ("node", "fill", w.NodeOverrides.GetValueOrDefault(nst.Id)?.Fill),
            EdgeStyleTarget est when change is ColorChange =>
                ("edge", "color", w.EdgeOverrides.GetValueOrDefault(est.Id)?.Color),
            EdgeStyleTarget est when change is LineChange =>
                ("edge", "style", w.EdgeOverrides.GetValueOrDefault(est.Id)?.Style),
            EdgeStyleTarget est when change is ArrowheadChange =>
                ("edge", "arrowEnd", w.EdgeOverrides.GetValueOrDefault(est.Id)?.ArrowEnd),
            _ => ((string?)null, (string?)null, (string?)null),
        };
        // A change type with no override field here never yields. ApplyStyleField then also leaves
        // the override unchanged.
        if (kind is null || field is null) return false;

        var requested = change.Value;
        return merge.Yield(kind, target.Id, field, ref requested, current);
    }

    /// <summary>
    /// Valid (targetKind, dim) combinations.
    /// Nodes: only <c>color</c>. Edges: <c>color</c>, <c>line</c>, <c>arrowhead</c>.
    /// </summary>
    internal static bool IsDimSupportedForTarget(string targetKind, string dim) => targetKind switch
    {
        "node" => dim == "color",
        "edge" => dim is "color" or "line" or "arrowhead",
        _ => false,
    };

    /// <summary>
    /// True if <paramref name="value"/> is in the registry's semantic vocabulary or matches its literal
    /// pattern. Returns false when neither holds, including when the registry has no values and no pattern.
    /// The SemanticValues lookup is the registry set's own lookup; the literal pattern is a .NET regex.
    /// Uses a bounded match time to prevent ReDoS (100 ms).
    /// A match timeout returns false — the value is refused rather than allowed through.
    /// </summary>
    internal static bool IsKnownStyleValue(string value, StyleDimRegistry registry)
    {
        if (registry.SemanticValues.Contains(value)) { return true; }
        if (registry.LiteralPattern is { } pattern)
        {
            try
            {
                if (System.Text.RegularExpressions.Regex.IsMatch(
                    value, pattern, System.Text.RegularExpressions.RegexOptions.None, StylePatternMatchTimeout)) { return true; }
            }
            catch (System.Text.RegularExpressions.RegexMatchTimeoutException) { return false; }
        }
        return false;
    }

    private static void ApplyStyleField(StyleTarget target, StyleChange change, WorkingState w)
    {
        switch (target)
        {
            case NodeStyleTarget nst:
            {
                var existing = w.NodeOverrides.TryGetValue(nst.Id, out var e) ? e : new NodeOverride();
                w.NodeOverrides[nst.Id] = change switch
                {
                    ColorChange cc => existing with { Fill = cc.Value },
                    _ => existing,
                };
                break;
            }
            case EdgeStyleTarget est:
            {
                var existing = w.EdgeOverrides.TryGetValue(est.Id, out var e) ? e : new EdgeOverride();
                w.EdgeOverrides[est.Id] = change switch
                {
                    ColorChange cc => existing with { Color = cc.Value },
                    LineChange lc => existing with { Style = lc.Value },
                    ArrowheadChange ac => existing with { ArrowEnd = ac.Value },
                    _ => existing,
                };
                break;
            }
        }
    }

    private static void ApplySetLayout(
        SetLayoutOp op, WorkingState w, List<RejectedOp> rejections, TorsavanKindRegistry kindRegistry, Merge merge)
    {
        // The selected values start as the current ones, and they are written back only at the
        // end. A rejected or yielded request therefore leaves the existing layout in place.
        var selectedAlgorithm = w.LayoutAlgorithm;
        var selectedDirection = w.LayoutDirection;

        if (op.Algorithm is { } requestedAlgorithm)
        {
            // Constraints are not passed to CountChange, so a rejected constraint never weighs
            // toward the fragment check.
            merge.CountChange();
            // An algorithm the engine doesn't run is dropped rather than stored.
            if (!kindRegistry.LayoutAlgorithms.Contains(requestedAlgorithm))
                rejections.Add(new("setLayout:algorithm", "unknown-intent"));
            else if (!YieldsLayout("algorithm", requestedAlgorithm, w.LayoutAlgorithm, rejections, merge))
                selectedAlgorithm = requestedAlgorithm;
        }
        if (op.Direction is { } requestedDirection)
        {
            merge.CountChange();
            if (!kindRegistry.Directions.Contains(requestedDirection))
                rejections.Add(new("setLayout:direction", "unknown-intent"));
            else if (!YieldsLayout("direction", requestedDirection, w.LayoutDirection, rejections, merge))
                selectedDirection = requestedDirection;
        }

        // Constraints accumulate per targetId on the layout override, keyed by node id, and apply
        // independently of whether algorithm or direction also ride this transaction.
        if (op.Constraints is { Count: > 0 } constraints)
        {
            // Initialize the dictionary before the first constraint is recorded (w.LayoutConstraints is null
            // until then).
            w.LayoutConstraints ??= new Dictionary<string, List<LayoutConstraint>>(StringComparer.Ordinal);

            // Build the directed constraint graph for cycle detection.
            // Only directed relations are cycle-detected;
            // sameRow/sameColumn are undirected alignment constraints and are never rejected.
            var directedEdges = BuildDirectedConstraintGraph(w.LayoutConstraints);

            // Only nodes can be constrained. A group id as the target or anchor rejects as
            // missing-id.
            var knownIds = new HashSet<string>(w.Nodes.Select(n => n.Id), StringComparer.Ordinal);
            foreach (var entry in constraints)
            {
                var subject = $"setLayout:constraint:{entry.TargetId}:{entry.Relation}:{entry.AnchorId}";
                // Existence is checked against the working state after the logical changes, so
                // nodes added this turn can be constrained and nodes removed this turn cannot.
                if (!knownIds.Contains(entry.TargetId) || !knownIds.Contains(entry.AnchorId))
                {
                    rejections.Add(new(subject, "missing-id"));
                    continue;
                }
                // Reject unrecognised relations before merging — an unknown relation is a model error,
                // not a valid constraint to store.
                if (!kindRegistry.ConstraintRelations.Contains(entry.Relation))
                {
                    rejections.Add(new(subject, "unknown-intent"));
                    continue;
                }
                // Reject directed-constraint cycles before adding.
                var isDirected = entry.Relation is not ("sameRow" or "sameColumn");
                // Any relation not in the two alignment names counts as directed. That includes
                // relations the registry adds later.
                if (isDirected && ClosesCycle(directedEdges, entry.TargetId, entry.AnchorId))
                {
                    rejections.Add(new(subject, "constraint-cycle"));
                    continue;
                }
                if (!w.LayoutConstraints.TryGetValue(entry.TargetId, out var list))
                    w.LayoutConstraints[entry.TargetId] = list = [];
                list.Add(new LayoutConstraint(entry.Relation, entry.AnchorId));

                // Accumulate the new constraint into the working directed-edge graph so the NEXT
                // constraint in this same batch sees it.
                if (isDirected)
                {
                    if (!directedEdges.TryGetValue(entry.TargetId, out var tList))
                        directedEdges[entry.TargetId] = tList = [];
                    tList.Add(entry.AnchorId);
                }
            }
        }

        w.LayoutAlgorithm = selectedAlgorithm;
        w.LayoutDirection = selectedDirection;
    }

    /// <summary>
    /// The user changed this layout field this turn, so <c>setLayout</c> leaves it alone — a second writer
    /// does not get to average two opinions into one engine pass. A layout has no identity of its own, so the
    /// document's layout is keyed off the empty id. Returns <c>true</c> when the field is the user's; the
    /// rejection is recorded here.
    /// </summary>
    private static bool YieldsLayout(
        string field, string requested, string? current, List<RejectedOp> rejections, Merge merge)
    {
        string? ask = requested;
        // A layout has no id, so the empty string is used as its id when looking up mid-turn field
        // edits.
        if (!merge.Yield("layout", string.Empty, field, ref ask, current))
            return false;

        merge.CountDropped();
        // No subject: the item is "the layout", which the rejection's own key already says.
        rejections.Add(new($"setLayout:{field}", "edited-mid-turn"));
        return true;
    }

    /// <summary>
    /// Builds the directed constraint graph from existing constraints in <paramref name="source"/>.
    /// Only directed relations are included — sameRow/sameColumn are
    /// undirected alignment constraints that the cycle detector ignores.
    /// The returned dictionary maps each target node id to the list of anchor ids it is constrained
    /// relative to, suitable for passing to <see cref="ClosesCycle"/>.
    /// </summary>
    private static Dictionary<string, List<string>> BuildDirectedConstraintGraph(
        IReadOnlyDictionary<string, List<LayoutConstraint>> source)
    {
        var edges = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var (targetId, constraints) in source)
        {
            foreach (var c in constraints)
            {
                if (c.Relation is ("sameRow" or "sameColumn")) continue; // undirected
                if (!edges.TryGetValue(targetId, out var list))
                    edges[targetId] = list = [];
                list.Add(c.AnchorId);
            }
        }
        return edges;
    }

    /// <summary>
    /// Returns <c>true</c> when adding (<paramref name="targetId"/>, <paramref name="anchorId"/>) to the
    /// directed constraint graph would close a cycle — i.e. a DFS from <paramref name="anchorId"/> along
    /// the existing directed edges reaches <paramref name="targetId"/>.
    /// Detects both self-constraints (<c>targetId == anchorId</c>) and longer chains
    /// (e.g. <c>A above B above A</c>) without mutating the graph.
    /// </summary>
    private static bool ClosesCycle(
        Dictionary<string, List<string>> directedEdges, string targetId, string anchorId)
    {
        // Self-constraint — always a cycle.
        if (targetId == anchorId)
            return true;

        // DFS from anchorId: does it reach the node it's constrained relative to (targetId)?
        var visited = new HashSet<string>(StringComparer.Ordinal);
        var stack = new Stack<string>();
        stack.Push(anchorId);
        while (stack.Count > 0)
        {
            var current = stack.Pop();
            // The target is compared on pop, before the visited check, so a node reached again is
            // still tested. The visited set ends the walk on cycles already in the graph.
            if (current == targetId) return true; // path found — cycle would close
            if (!visited.Add(current)) continue;  // already explored
            if (directedEdges.TryGetValue(current, out var neighbours))
                foreach (var n in neighbours)
                    stack.Push(n);
        }
        return false;
    }
}
