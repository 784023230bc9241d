using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;

namespace Torsavan.Layout.Candidate;

public static partial class StructuralProducer
{
	private sealed partial class PlacementFamily
	{
		/// <summary>Each lane pair's entry and exit, in slot order: what a
		/// scenario names once the placement family is positive.</summary>
		public string Name(long index) => "laned-roles/1 " + string.Join("; ",
			Decode(index).Select(r => r.Name))
			+ (Sinks.IsEmpty ? "" : "; sink-rows/1 for " + string.Join(", ", Sinks.Select(s => s.Value)));

		/// <summary>The roles the vector names, or null once a coordinate leaves
		/// its family.</summary>
		public ImmutableArray<LanedRole>? Pick(OrdinalVector vector)
		{
			// A vector of the wrong length names no roles rather than throwing.
			if (vector.Length != Options.Length) return null;
			var roles = new LanedRole[Options.Length];
			for (int axis = 0; axis < Options.Length; axis++)
			{
				// A coordinate below zero or past its axis's option count also yields null, so
				// NameOf can report the vector as outside the domain.
				if (vector[axis] < 0 || vector[axis] >= Options[axis].Length) return null;
				roles[axis] = Options[axis][vector[axis]];
			}
			return ImmutableArray.Create(roles);
		}

		/// <summary>
		/// The same text as Name, but built from a vector; the sink suffix is appended even when
		/// the vector lies outside the domain.
		/// </summary>
		public string NameOf(OrdinalVector vector)
			=> "laned-roles/2 " + (Pick(vector) is { } a ? string.Join("; ", a.Select(r => r.Name)) : "vector " + vector + " outside the domain")
			+ (Sinks.IsEmpty ? "" : "; sink-rows/1 for " + string.Join(", ", Sinks.Select(s => s.Value)));
	}


	internal readonly record struct ArrangementEntry(ArrangementKind Kind, NodeId Node, int Choice, NodeId? Second = null);

	/// <summary>
	/// Compares (node, side) ends by side and by node equality, so a dictionary keyed on ends
	/// matches equal node ids and not only the same instance.
	/// </summary>
	sealed class EndKeys : IEqualityComparer<(NodeId, Side)>
	{
		internal static readonly EndKeys Instance = new();
		public bool Equals((NodeId, Side) a, (NodeId, Side) b)
			=> a.Item2 == b.Item2 && EqualityComparer<NodeId>.Default.Equals(a.Item1, b.Item1);
		public int GetHashCode((NodeId, Side) k)
			=> (k.Item1?.GetHashCode() ?? 0) * 31 + (int)k.Item2;
	}

	sealed class KeptAnswers
	{
		readonly List<HashSet<EdgeId>> _returns = [];
		internal readonly Dictionary<KeptKey, (object Attempt, long Score)> Answers = [];
		/// <summary>
		/// Interns a set of return edges by content: a linear scan with SetEquals finds an equal
		/// set already held and reuses its position, otherwise a copy is appended, so later edits
		/// to the caller's set leave it untouched.
		/// </summary>
		internal int ReturnsIndex(ISet<EdgeId> returns)
		{
			// Comparing Count first skips SetEquals for sets that cannot match.
			for (int i = 0; i < _returns.Count; i++)
				if (_returns[i].Count == returns.Count && _returns[i].SetEquals(returns)) return i;
			_returns.Add(new HashSet<EdgeId>(returns));
			return _returns.Count - 1;
		}
	}

	/// <summary>
	/// Equality and hashing compare _a, _b and _c by reference, so two keys over equal but distinct
	/// objects stay apart; _value uses value equality and _text ordinal comparison.
	/// </summary>
	readonly struct KeptKey(int kind, int returns, object a, object b, object c, object value, string text)
		: IEquatable<KeptKey>
	{
		readonly int _kind = kind, _returns = returns;
		readonly object _a = a, _b = b, _c = c, _value = value;
		readonly string _text = text;
		public bool Equals(KeptKey o) => _kind == o._kind && _returns == o._returns && _a == o._a
			&& _b == o._b && _c == o._c && Equals(_value, o._value) && string.Equals(_text, o._text, StringComparison.Ordinal);
		public override bool Equals(object obj) => obj is KeptKey o && Equals(o);
		/// <summary>
		/// The hash mirrors Equals: identity hashes for the three reference slots, ordinary hashes
		/// for the value and ordinal hashes for the text, with zero for any null.
		/// </summary>
		public override int GetHashCode() => HashCode.Combine(_kind, _returns,
			_a is null ? 0 : RuntimeHelpers.GetHashCode(_a), _b is null ? 0 : RuntimeHelpers.GetHashCode(_b),
			_c is null ? 0 : RuntimeHelpers.GetHashCode(_c), _value?.GetHashCode() ?? 0,
			_text is null ? 0 : StringComparer.Ordinal.GetHashCode(_text));
	}

	sealed class Skeleton
	{
		internal required bool[] IsReturn { get; init; }
		internal required int[] All { get; init; }
		internal required int[] Forward { get; init; }
		internal required Dictionary<NodeId, int> NodeIndex { get; init; }
		internal required bool Indexed { get; init; }
		/// <summary>
		/// Spans and Reaches start empty and are filled after construction, unlike the required
		/// index tables set at init.
		/// </summary>
		internal Dictionary<long, (HashSet<NodeId> Reached, int Depth)> Spans { get; } = [];
		internal Dictionary<long, (bool On, int Outward)> Reaches { get; } = [];
		internal required int[][] OutPos { get; init; }
		internal required int[][] InPos { get; init; }
		internal required int[][] OutIdx { get; init; }
		internal required int[][] InIdx { get; init; }
	}

	/// <summary>A rejected draft: the outcome the summary names, and the
	/// violated law.</summary>
	internal sealed class Failure : Exception
	{
		public string Outcome { get; }
		/// <summary>
		/// The exception message carries the detail, and Outcome keeps the summary's name apart
		/// from it.
		/// </summary>
		public Failure(string outcome, string detail) : base(detail) => Outcome = outcome;
	}

	/// <summary>
	/// Base for the demand conflicts over a node's place, so both kinds can be caught together.
	/// </summary>
	abstract class PlaceDemandConflict(string message) : Exception(message);

	/// <summary>
	/// Raised when a node is claimed as an answer target for one edge while it is already the end
	/// of another; a null place reads as the shared side in the message, a null holder as the
	/// edges already asked for it.
	/// </summary>
	sealed class PlaceConflict(NodeId node, Side? place, EdgeId claimant, EdgeId holder)
		: PlaceDemandConflict("node " + node.Value + " earns " + (place?.ToString() ?? "its shared side")
			+ " as an answer target for " + claimant.Value
			+ " but is the edge end for " + (holder?.Value ?? "the edges asked before it"))
	{
		public NodeId Node { get; } = node;
		public Side? Place { get; } = place;
		public EdgeId Claimant { get; } = claimant;
		public EdgeId Holder { get; } = holder;
	}

	/// <summary>
	/// Raised when a return edge's source shares the top face that closes its head's margin cycle.
	/// </summary>
	sealed class ReturnSideConflict(EdgeId edge, NodeId from, NodeId header)
		: PlaceDemandConflict("return " + edge.Value + " cannot leave " + from.Value
			+ ": its source shares the top face closing the head " + header.Value + "'s margin cycle")
	{
		public EdgeId Edge { get; } = edge;
		public NodeId From { get; } = from;
		public NodeId Header { get; } = header;
	}

	/// <summary>The per-head plan: the variant's shape and corridor sides, and,
	/// for a tree, every member's straight-line shape, settled first.</summary>
	sealed class TreePlan
	{
		public required bool Join { get; init; }
		public required NodeId Node { get; init; }
		public required Side Place { get; init; }
		public bool Bus { get; init; }
		public bool Bundle { get; set; }
		public bool SharedSide { get; set; }
		public string Family { get; init; }

		/// <summary>The one tournament lull switch (z3.24-branch-bundle-fire):
		/// a decided process fork retires the size gate earlier members'
		/// committed slides otherwise block. Scenario-only — never default.</summary>
		public bool ProcessFork { get; init; }

		/// <summary>Divergence below a loose student's source retires the
		/// uniform default on another axis: only incoming members divert, so the
		/// shared shape fits the forward members (z3.15).</summary>
		public bool Incoming { get; init; }

		/// <summary>A bundle's structural flavor, for the tournament decode.</summary>
		public string Construction { get; init; }

		/// <summary>A bundle's size: three or more parallel edges (z3.32).</summary>
		public bool Multiway { get; init; }

		/// <summary>A bundle's shared shape's family across parallels
		/// (z3.32-bundle-tri-divergence); null on the default, a singleton, or
		/// where the branch shape already settles a loose pair.</summary>
		public string Topology { get; init; }
		/// <summary>
		/// Straight holds the tree's straight-line shape, settled before Members are planned.
		/// </summary>
		public EdgePlan Straight { get; set; }
		public List<EdgePlan> Members { get; } = [];
	}

	/// <summary>One authored forward edge: its leaf-fixed variant, the corridor
	/// side it returns along if it does, and the coordinates pass's results.</summary>
	sealed class EdgePlan
	{
		public required EdgeSpec Spec { get; init; }
		public Shape Shape { get; set; }
		public Side From { get; set; }
		public Side To { get; set; }
		public bool Return { get; init; }
		public bool DecisionBranch { get; init; }
		public int Sign { get; set; }
		public bool Assigned { get; set; }
		public Dyadic CorridorOffset { get; set; }
		public TreePlan Tree { get; set; }
		public NodeId UnderNode { get; set; }
		public Dyadic UnderOffset { get; set; }
		public Dyadic MarginOffset { get; set; }
		public Dyadic SourceMarginOffset { get; set; }
		/// <summary>Whether a comb arm's source was hoisted by the structure.</summary>
		public HoistAdmission HoistAdmission { get; set; }
		/// <summary>The verdict on a return's footprint.</summary>
		public ReturnFootprintOutcome ReturnOutcome { get; set; }
		/// <summary>The route's bends: each corner's name and the index of its point.</summary>
		public List<(string Corner, int At)> Bends { get; } = [];
	}

	/// <summary>How a comb arm's source came to stand where it does.</summary>
	internal enum HoistAdmission { None, Structural }

	/// <summary>The verdict on a return's footprint; Unchecked until a construction accepts it.</summary>
	internal enum ReturnFootprintOutcome { Unchecked, Accepted }

	/// <summary>
	/// One addend of a settled offset's decomposition: a ruler pinned between
	/// siblings, or a switch constraint's signed prescribed-offset term.
	/// </summary>
	internal readonly partial record struct Term(NodeId Node, Dyadic Offset);
}
