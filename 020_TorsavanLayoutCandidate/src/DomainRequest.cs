using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using System;
using System.Collections.Immutable;
using System.Linq;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// A request after admission: the exact domain objects the full pipeline chain already
/// consumes (FrameMap, nodes, lanes, edges), the capability the admission path granted
/// (the version behind the Binding certificate's pin, DP2), and the structural truth the
/// certificate at the display boundary must describe — analysis plus header-ends and
/// degree flags, all computed ONCE here and never again (Doc 37 §4.1). Never constructed
/// outside RequestBuilder (Doc 33 §4).
/// </summary>
public sealed class DomainRequest
{
	/// <summary>
	/// Lookup indexes built once from the arrays; ToDictionary throws on a duplicate node or edge
	/// id, so ids must be unique before construction.
	/// </summary>
	private readonly System.Collections.Generic.Dictionary<NodeId, NodeSpec> _nodes;
	private readonly System.Collections.Generic.Dictionary<EdgeId, EdgeSpec> _edges;
	private readonly ImmutableArray<NodeId> _beyond;

	/// <summary>
	/// Basic admission: FirstDomain with no analysis, a closed degree and no beyond-shared-ink
	/// nodes.
	/// </summary>
	internal DomainRequest(FrameMap map, ImmutableArray<NodeSpec> nodes, ImmutableArray<LaneSpec> lanes, ImmutableArray<EdgeSpec> edges)
		: this(map, nodes, lanes, edges, AdmissionCapability.FirstDomain, null, false, default) { }

	internal DomainRequest(FrameMap map, ImmutableArray<NodeSpec> nodes, ImmutableArray<LaneSpec> lanes,
		ImmutableArray<EdgeSpec> edges, AdmissionCapability capability, StructuralAnalysis analysis,
		bool openDegree = false, ImmutableArray<NodeId> beyondSharedInkDegree = default)
	{
		OpenDegree = openDegree;
		// Stored possibly default; the public property turns default into Empty so callers never
		// see a default array.
		_beyond = beyondSharedInkDegree;
		Capability = capability;
		Analysis = analysis;
		Map = map;
		Nodes = nodes;
		Lanes = lanes;
		Edges = edges;
		_nodes = nodes.ToDictionary(n => n.Id);
		_edges = edges.ToDictionary(e => e.Id);
	}

	/// <summary>
	/// Five untyped slots with no fixed meaning here; their size is the only rule this type sets.
	/// </summary>
	internal object?[] Kept { get; } = new object?[5];

	public FrameMap Map { get; }

	/// <summary>The version behind the Binding certificate's `<id>=<ver>` pin
	/// (DisplayEnvelopes.Bind) — explicit, so a version bump forces this token.</summary>
	public AdmissionCapability Capability { get; }

	/// <summary>Computed once at admission, never again (Doc 37 §4.1, B3).</summary>
	public StructuralAnalysis Analysis { get; }

	public ImmutableArray<NodeSpec> Nodes { get; }

	public ImmutableArray<LaneSpec> Lanes { get; }

	public ImmutableArray<EdgeSpec> Edges { get; }

	/// <summary>
	/// A null id and an unknown id both give null, so callers cannot tell them apart here.
	/// </summary>
	public NodeSpec? Node(NodeId? id) => id is null || !_nodes.TryGetValue(id, out var n) ? null : n;

	public EdgeSpec? Edge(EdgeId? id) => id is null || !_edges.TryGetValue(id, out var e) ? null : e;

	/// <summary>
	/// True exactly when some lane's header is on the flow's recoverable end (a header at
	/// the far end decides BOTH valence departures, whose sides coincide there;
	/// Doc 39 §4.1.2). A lane with NO declared header is plan-absent by admission, the
	/// same as a header the map does not decode (OA2 known-face pin).
	/// </summary>
	public bool HeadersAtFlowEnd
	{
		// Only a header that decodes to the far side counts; a missing header or one the map
		// cannot decode is treated as absent.
		get
		{
			foreach (var l in Lanes)
				if (l.HeaderSide is { } place
					&& PlaceMap.ToPlan(Map, place).TryGetValue(out var side) && side == Side.Bottom)
					return true;
			return false;
		}
	}

	/// <summary>
	/// Linear scan in lane order; returns -1 for a null id or a lane not declared, so the result is
	/// a position, not a key.
	/// </summary>
	public int LaneIndex(LaneId id)
	{
		if (id is null) return -1;
		for (var i = 0; i < Lanes.Length; i++)
			if (Lanes[i].Id.Equals(id)) return i;
		return -1;
	}

	/// <summary>
	/// True when some edge endpoint is not a declared node (external boundary
	/// endpoints) — scoped lint mode (RequestBuilder). The structural degree
	/// branch (Doc 16) uses this flag instead of consulting external context.
	/// </summary>
	public bool OpenDegree { get; }

	/// <summary>
	/// In-degree-only nodes at rank ≥ 1, under shared ink (RequestBuilder). A node
	/// here has no shared-source partner, so it cannot share a spine column: when its
	/// rank is ≥ 2, its FROM rule (OA6) makes the request inadmissible rather than
	/// letting the plan hide entirely at the display boundary. Rank-1 ones remain
	/// BoundaryAssigned. Empty on Differential (no such nodes there) and on basic.
	/// </summary>
	public ImmutableArray<NodeId> BeyondSharedInkDegree => _beyond.IsDefault ? ImmutableArray<NodeId>.Empty : _beyond;
}
