using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;
using System.Collections.Generic;
using System.Collections.Immutable;

namespace Torsavan.Layout.Candidate;

/// <summary>Named ordering of segments along one track axis.</summary>
public sealed record TrackGap(string Name, Axis TrackAxis, ImmutableArray<SegmentRef> Order);

/// <summary>Which of two objects comes first along an axis.</summary>
public sealed record SeparationChoice(ObjRef A, ObjRef B, Axis Axis, bool ABeforeB)
{
	/// <summary>
	/// Swapping A and B also flips ABeforeB, so the normalized choice states the same order as
	/// before. Example: (B, A, before=true) becomes (A, B, before=false).
	/// </summary>
	public SeparationChoice Normalized() => A.CompareTo(B) <= 0 ? this : new SeparationChoice(B, A, Axis, !ABeforeB);
}

/// <summary>A permitted crossing between two segments.</summary>
public sealed record CrossingPermission(SegmentRef A, SegmentRef B)
{
	/// <summary>
	/// Puts the lower segment first so that (A, B) and (B, A) compare equal as records.
	/// </summary>
	public CrossingPermission Normalized() => ModelIdentity.Order.Compare(A, B) <= 0 ? this : new CrossingPermission(B, A);
}

/// <summary>Pair of nodes aligned along an axis.</summary>
public sealed record AlignmentWindow(NodeId A, NodeId B, Axis Axis)
{
	/// <summary>
	/// Orders by NodeId.Ordinal; when A equals B, the instance itself is returned.
	/// </summary>
	public AlignmentWindow Normalized() => ((IComparer<NodeId>)NodeId.Ordinal).Compare(A, B) <= 0 ? this : new AlignmentWindow(B, A, Axis);
}

/// <summary>One candidate label box with integer carrier index.</summary>
public sealed record LabelChoice(EdgeId Edge, int Carrier, Dyadic Along, int Side, Dyadic Across);
