using Torsavan.Product.Core.Ai.Models;
using Torsavan.Product.Core.Ai.Models.ChangeOps;
using Torsavan.Product.Core.Ai.Models.Document;

namespace Torsavan.Product.Core.Ai.Mcp;

/// <summary>
/// Accumulates change operations for a Torsavan DOCUMENT transaction.
/// <para>
/// Operations are kept in two separated shapes: <see cref="LogicalChanges"/> (the construction program:
/// <c>add_node</c> / <c>update_node</c> / <c>remove_node</c> /
/// <c>add_edge</c> / <c>update_edge</c> / <c>remove_edge</c> /
/// <c>add_group</c> / <c>update_group</c> / <c>remove_group</c>) and
/// <see cref="PresentationChanges"/> (<c>set_style</c> / <c>set_layout</c>).
/// <c>Build()</c> packs the accumulated operations into a <see cref="TorsavanAiTransaction"/>.
/// </para>
/// </summary>
public sealed class TransactionBuilder
{
    // Injectable so callers can supply their own id factory.
    private readonly Func<string> _idFactory;
    /// <summary>
    /// Null until SetIntent is called; Build turns null into an empty string, so only IsEmpty can
    /// tell "no intent" from an empty one.
    /// </summary>
    private string? _intent;
    public const int MaxIntentLength = 200;

    // LogicalChanges (topology — the construction program)
    private readonly List<AddNodeOp> _addNodes = [];
    private readonly List<UpdateNodeOp> _updateNodes = [];
    private readonly List<RemoveOp> _removeNodes = [];
    private readonly List<AddEdgeOp> _addEdges = [];
    private readonly List<UpdateEdgeOp> _updateEdges = [];
    private readonly List<RemoveOp> _removeEdges = [];
    private readonly List<AddGroupOp> _addGroups = [];
    private readonly List<UpdateGroupOp> _updateGroups = [];
    private readonly List<RemoveOp> _removeGroups = [];

    // PresentationChanges (paint + placement)
    private readonly List<SetStyleOp> _setStyle = [];
    private readonly List<SetLayoutOp> _setLayout = [];

    public TransactionBuilder(Func<string>? idFactory = null)
    {
        // A supplied factory is called once per add, with no check for duplicates or null, so it
        // must return a new id on every call.
        _idFactory = idFactory ?? DefaultIdFactory;
    }

    /// <summary>
    /// Version 7 GUIDs are time-ordered, so ids allocated later sort after earlier ones; "N" gives
    /// 32 hex digits with no hyphens.
    /// </summary>
    private static string DefaultIdFactory() => Guid.CreateVersion7().ToString("N");

    /// <summary>Allocates a fresh id for a node, group, or edge.</summary>
    public string AllocateId() => _idFactory();

    public void SetIntent(string text)
    {
        // An empty string is accepted and counts as an intent, so IsEmpty becomes false even with
        // no ops.
        if (text == null)
            throw new ArgumentNullException(nameof(text));
        // Intent is truncated, not rejected: a 250-character text keeps its first 200 characters.
        // Calling this again replaces the earlier intent.
        _intent = text.Length > MaxIntentLength ? text[..MaxIntentLength] : text;
    }

    public AddNodeOp AppendAddNode(string kind, string label, string groupId, string reason, string? iconName = null)
    {
        // Every add allocates its own id, so the returned op is the only place the caller learns
        // it; keep it to reference the new node from edges or updates.
        var op = new AddNodeOp(AllocateId(), kind, label, groupId, reason, iconName);
        _addNodes.Add(op);
        return op;
    }

    /// <summary>
    /// Update and remove ops are stored exactly as given, without validation or de-duplication;
    /// repeated ops for the same id all go into the transaction.
    /// </summary>
    public void AppendUpdateNode(UpdateNodeOp op) => _updateNodes.Add(op);
    public void AppendRemoveNode(RemoveOp op) => _removeNodes.Add(op);
    public AddEdgeOp AppendAddEdge(string from, string to, string label, string fromAnchor, string toAnchor, string reason)
    {
        var op = new AddEdgeOp(AllocateId(), from, to, label, fromAnchor, toAnchor, reason);
        _addEdges.Add(op);
        return op;
    }
    public void AppendUpdateEdge(UpdateEdgeOp op) => _updateEdges.Add(op);
    public void AppendRemoveEdge(RemoveOp op) => _removeEdges.Add(op);

    /// <summary>Adds a group. <paramref name="parentGroupId"/>: null = root; value = nested under group.</summary>
    public AddGroupOp AppendAddGroup(string label, string kind, string? parentGroupId, string reason, string? orient = null, string? hdrPos = null)
    {
        var op = new AddGroupOp(AllocateId(), label, kind, parentGroupId, reason, orient, hdrPos);
        _addGroups.Add(op);
        return op;
    }

    public void AppendUpdateGroup(UpdateGroupOp op) => _updateGroups.Add(op);
    public void AppendRemoveGroup(RemoveOp op) => _removeGroups.Add(op);

    /// <summary>Nodes added this turn.</summary>
    public IReadOnlyList<AddNodeOp> AddedNodes => _addNodes;

    /// <summary>Groups added this turn.</summary>
    public IReadOnlyList<AddGroupOp> AddedGroups => _addGroups;

    /// <summary>Edges added this turn.</summary>
    public IReadOnlyList<AddEdgeOp> AddedEdges => _addEdges;

    /// <summary>Group ids removed this turn.</summary>
    public IEnumerable<string> RemovedGroupIds => _removeGroups.Select(r => r.Id);

    /// <summary>
    /// Style and layout ops never affect HasLogicalChanges, only the presentation section.
    /// </summary>
    public void AppendSetStyle(SetStyleOp op) => _setStyle.Add(op);
    public void AppendSetLayout(SetLayoutOp op) => _setLayout.Add(op);
    /// <summary>
    /// This is a live view of the list, so it also reflects layouts appended after it is read.
    /// </summary>
    public IReadOnlyList<SetLayoutOp> SetLayoutOps => _setLayout;

    /// <summary>True when no intent and no ops — nothing to commit.</summary>
    public bool IsEmpty =>
        _intent is null
        && _addNodes.Count == 0 && _updateNodes.Count == 0 && _removeNodes.Count == 0
        && _addEdges.Count == 0 && _updateEdges.Count == 0 && _removeEdges.Count == 0
        && _addGroups.Count == 0 && _updateGroups.Count == 0 && _removeGroups.Count == 0
        && _setStyle.Count == 0 && _setLayout.Count == 0;

    /// <summary>Any logical (topology) op present.</summary>
    public bool HasLogicalChanges =>
        _addNodes.Count > 0 || _updateNodes.Count > 0 || _removeNodes.Count > 0
        || _addEdges.Count > 0 || _updateEdges.Count > 0 || _removeEdges.Count > 0
        || _addGroups.Count > 0 || _updateGroups.Count > 0 || _removeGroups.Count > 0;

    /// <summary>Any presentation (style/placement) op present.</summary>
    public bool HasPresentationChanges => _setStyle.Count > 0 || _setLayout.Count > 0;

    /// <summary>
    /// Only node and edge additions count here; an added group alone leaves this false and shows up
    /// in HasRearrangedStructure instead.
    /// </summary>
    public bool HasAddedStructure => _addNodes.Count > 0 || _addEdges.Count > 0;

    /// <summary>
    /// True when this turn rearranges existing structure: moves a node between groups,
    /// or adds a new group.
    /// </summary>
    public bool HasRearrangedStructure =>
        _addGroups.Count > 0
        || _updateNodes.Any(n => n.GroupId is not null);

    /// <summary>
    /// Each empty op list becomes null rather than an empty array, and a whole section is null when
    /// it has no ops, so an intent-only build carries null for both sections. The second argument
    /// is always null here.
    /// </summary>
    public TorsavanAiTransaction Build() => new(
        _intent ?? string.Empty,
        null,
        HasLogicalChanges
            ? new LogicalChanges(
                AddNodes: _addNodes.Count > 0 ? _addNodes.ToArray() : null,
                UpdateNodes: _updateNodes.Count > 0 ? _updateNodes.ToArray() : null,
                RemoveNodes: _removeNodes.Count > 0 ? _removeNodes.ToArray() : null,
                AddEdges: _addEdges.Count > 0 ? _addEdges.ToArray() : null,
                UpdateEdges: _updateEdges.Count > 0 ? _updateEdges.ToArray() : null,
                RemoveEdges: _removeEdges.Count > 0 ? _removeEdges.ToArray() : null,
                AddGroups: _addGroups.Count > 0 ? _addGroups.ToArray() : null,
                UpdateGroups: _updateGroups.Count > 0 ? _updateGroups.ToArray() : null,
                RemoveGroups: _removeGroups.Count > 0 ? _removeGroups.ToArray() : null)
            : null,
        HasPresentationChanges
            ? new PresentationChanges(
                SetStyle: _setStyle.Count > 0 ? _setStyle.ToArray() : null,
                SetLayout: _setLayout.Count > 0 ? _setLayout.ToArray() : null)
            : null);
}
