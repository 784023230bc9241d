using System;
using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Candidate;

/// <summary>The stable identity of a solver variable: which axis, what it describes, and which object it describes. This is the only thing a geometry is keyed by, so a label, a presentation height or an enumeration index can never address it.</summary>
public sealed record VarKey(Axis Axis, VarRole Role, ModelIdentity Id) : IComparable<VarKey>
{
    public int CompareTo(VarKey? other)
    {
        if (other is null) return 1;
        int c = Axis.CompareTo(other.Axis);
        // Identity decides the order before role, so all variables of one object on one axis sort
        // together.
        if (c == 0) c = ModelIdentity.Order.Compare(Id, other.Id);
        return c == 0 ? Role.CompareTo(other.Role) : c;
    }

    /// <summary>A stable, human-readable name. It is a label and never an identity: the same object can carry a different name, and nothing may look a geometry up by it.</summary>
    public string Name => Axis + "." + Role + "." + (Id is null ? "-" : Id.ToCanonicalBytes().TryGetValue(out var b) ? Convert.ToHexStringLower(b) : "?");

    public override string ToString() => Axis + "." + Role + "(" + Describe(Id) + ")";

    private string Describe(ModelIdentity? id) => id switch
    {
        NodeId n => n.Value,
        SegmentRef s => s.Edge.Value + "#" + Inv.S(s.K),
        LabelRef l => l.Edge.Value,
        HeaderRef h => h.Lane.Value,
        LaneBoundary b => (Role == VarRole.Row ? "row" : Role == VarRole.SubColumnBoundary ? "sub" : "b") + Inv.S(b.I),
        null => "",
        _ => id.Kind.ToString()
    };
}
