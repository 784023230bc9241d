/*
 * Names a diagram object by pairing its kind with a model identity, orders such references by kind
 * and then by identity, and renders a short prefixed text form; the static factories build each
 * kind, with Refs turning the model's fallible Create results into plain identities.
 */
using System;
using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Candidate;

/// <summary>An addressable diagram object, with a deterministic order.</summary>
public sealed record ObjRef(ObjKind Kind, ModelIdentity Id) : IComparable<ObjRef>
{
    public int CompareTo(ObjRef? other)
    {
        // A null other sorts before every reference.
        if (other is null) return 1;
        // Kind decides first; only references of the same kind fall through to the shared identity
        // order.
        int c = Kind.CompareTo(other.Kind);
        return c != 0 ? c : ModelIdentity.Order.Compare(Id, other.Id);
    }

    /// <summary>
    /// Each arm casts Id to the type its factory stored, so Kind and Id must agree; Inner, whose Id
    /// is null, takes the default arm.
    /// </summary>
    public override string ToString() => Kind switch
    {
        ObjKind.Node => $"N:{((NodeId)Id).Value}",
        ObjKind.Segment => $"S:{((SegmentRef)Id).Edge.Value}#{Inv.S(((SegmentRef)Id).K)}",
        ObjKind.Label => $"L:{((LabelRef)Id).Edge.Value}",
        ObjKind.Lane => $"R:{((LaneId)Id).Value}",
        ObjKind.LaneBody => $"B:{((LaneId)Id).Value}",
        ObjKind.Header => $"H:{((HeaderRef)Id).Lane.Value}",
        _ => "I"
    };

    /// <summary>The reference for an inner object, which carries no identity.</summary>
    public static ObjRef Inner { get; } = new(ObjKind.Inner, null!);

    public static ObjRef Node(NodeId id) => new(ObjKind.Node, id);
    public static ObjRef Segment(EdgeId edge, int k) => new(ObjKind.Segment, Refs.Segment(edge, k));
    public static ObjRef Label(EdgeId edge) => new(ObjKind.Label, Refs.Label(edge));
    public static ObjRef Lane(LaneId lane) => new(ObjKind.Lane, lane);
    public static ObjRef Body(LaneId lane) => new(ObjKind.LaneBody, lane);
    public static ObjRef Header(LaneId lane) => new(ObjKind.Header, Refs.Header(lane));
}

internal static class Refs
{
    public static SegmentRef Segment(EdgeId e, int k)
    {
        // A failed creation leaves r null, which becomes an ArgumentException below.
        SegmentRef.Create(e, k).TryGetValue(out var r);
        return r ?? throw new ArgumentException("bad segment reference");
    }

    public static LabelRef Label(EdgeId e)
    {
        LabelRef.Create(e).TryGetValue(out var r);
        return r;
    }

    public static HeaderRef Header(LaneId lane)
    {
        HeaderRef.Create(lane).TryGetValue(out var r);
        return r;
    }

    public static LaneBoundary Boundary(int i)
    {
        LaneBoundary.Create(i).TryGetValue(out var r);
        return r;
    }
}
